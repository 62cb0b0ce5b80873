/*
 * Entry point that sets up rendering and then runs one of three modes. A leading --gpu is removed
 * and leaves hardware rendering on; without it, WPF is forced to software rendering. After that,
 * an argument starting with "--" runs a command-line mode. Otherwise a PdfWindow opens with the
 * optional first argument as the file to show.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Threading;
using Dratazo.Common;
namespace Dratazo.PDF {
    static class Program {
        /// <summary>
        /// Dark palette with a fixed accent colour, used both for the window and for the
        /// command-line modes.
        /// </summary>
        static Palette MakePalette() {
            var p=Palette.Dark("#9AA65A");
            return p;
        }
        [STAThread]
        static int Main(string[] args) {
            if(args.Length>0 && args[0]=="--gpu"){
                var rest=new string[args.Length-1];Array.Copy(args,1,rest,0,rest.Length);
                args=rest;
            } else System.Windows.Media.RenderOptions.ProcessRenderMode=System.Windows.Interop.RenderMode.SoftwareOnly;
            if(args.Length>0 && args[0].StartsWith("--")) return Cli.Run(args);
            return AppHost.Run(MakePalette(),()=>new PdfWindow(args.Length>0?args[0]:null));
        }
        static class Cli {
            public static int Run(string[] args) {
                try{
                    switch(args[0]){
                        // Theme.Current is set first because controls read it when they are built,
                        // MiniSlider among them.
                        case "--selftest": Theme.Current=MakePalette();return SelfTest.Run(args);
                        case "--make-sample":
                            Theme.Current=MakePalette();
                            Sample.Write(args[1]);return 0;
                        case "--extract": {
                            var f=new PdfFile(File.ReadAllBytes(args[1]));
                            var sb=new StringBuilder();
                            // Writes the page count, the repaired and encrypted flags, then the
                            // extracted text of each page under a 1-based heading.
                            sb.AppendLine("pages="+f.Pages.Count+" repaired="+f.Repaired+" encrypted="+f.IsEncrypted);
                            for(int i=0;i<f.Pages.Count;i++){sb.AppendLine("=== page "+(i+1));sb.AppendLine(TextExtractor.Extract(f,i).Text);}
                            File.WriteAllText(args[2],sb.ToString());return 0;
                        }
                        case "--view": {
                            // Hooks are comma-separated. "page:N" is 1-based and converted to
                            // 0-based, and unrecognized hooks go to RunViewHook.
                            var hooks=args[1].Split(',');
                            return AppHost.Run(MakePalette(),()=>{
                                var w=new PdfWindow(args.Length>2?args[2]:null);
                                // The timer starts once the window first renders and stops on its
                                // first tick, so the hooks run once, 1.2 seconds later.
                                var t=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1.2)};
                                t.Tick+=delegate{t.Stop();foreach(var h in hooks){
                                    if(h=="fitpage")w.Viewer.SetFit(FitMode.Page);
                                    else if(h.StartsWith("page:"))w.Viewer.GoToPage(int.Parse(h.Substring(5))-1);
                                    else if(h=="zoom:in")w.Viewer.ZoomTo(1.6);
                                    else w.RunViewHook(h);
                                }};
                                w.ContentRendered+=delegate{t.Start();};
                                return w;
                            });
                        }
                    }
                } catch(Exception ex){
                    // The exception text is written to a file in the temp folder, and a failure to
                    // write that file is ignored. Exit code 2 means an exception occurred.
                    try{File.WriteAllText(Path.Combine(Path.GetTempPath(),"dratazo-pdf-cli.txt"),ex.ToString());}catch{}
                    return 2;
                }
                // An unrecognized "--" option falls through the switch and returns 1.
                return 1;
            }
        }
    }
}
