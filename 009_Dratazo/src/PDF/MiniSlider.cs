/*
 * A horizontal slider control built from a grid with a track column and a 42-unit value label
 * column. Clicking or dragging on the track recomputes the value from the mouse X position and
 * redraws the thumb, fill and label through Layout. The changed callback fires only when the
 * button is released, not while dragging.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dratazo.Common;
namespace Dratazo.PDF {
    public class MiniSlider:Grid {
        readonly double _min, _max;
        double _value;
        readonly TextBlock _label;
        readonly Border _fill = new Border(), _thumb = new Border();
        readonly Grid _track = new Grid();
        readonly Action<double> _changed;
        readonly string _fmt;
        /// <summary>
        /// min and max bound the value; fmt is both the label format and a flag: "0" rounds values
        /// to integers, and "0%" shows value×100 as a percentage.
        /// </summary>
        public MiniSlider(double min,double max,double value,Action<double> changed,string fmt) {
            _min=min; _max=max; _changed=changed; _fmt=fmt;
            var p=Theme.Current;
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(42)});
            Height=22;
            _track.Background=Brushes.Transparent;
            _track.Cursor=Cursors.Hand;
            var track=new Border{Height=4,CornerRadius=new CornerRadius(2),Background=Theme.B(p.Border),VerticalAlignment=VerticalAlignment.Center};
            _fill.Height=4; _fill.CornerRadius=new CornerRadius(2); _fill.Background=Theme.B(p.Accent);
            _fill.HorizontalAlignment=HorizontalAlignment.Left; _fill.VerticalAlignment=VerticalAlignment.Center;
            _thumb.Width=13; _thumb.Height=13; _thumb.CornerRadius=new CornerRadius(7);
            _thumb.Background=Theme.B(p.Text);
            _thumb.HorizontalAlignment=HorizontalAlignment.Left; _thumb.VerticalAlignment=VerticalAlignment.Center;
            _track.Children.Add(track); _track.Children.Add(_fill); _track.Children.Add(_thumb);
            Children.Add(_track);
            _label=Theme.Text("",11.5,Theme.B(p.SubText));
            _label.HorizontalAlignment=HorizontalAlignment.Right;
            SetColumn(_label,1); Children.Add(_label);
            _value=value;
            // ActualWidth is zero until the first layout pass, so the thumb position is recomputed
            // whenever the track is resized.
            _track.SizeChanged+=delegate{Layout();};
            bool dragging=false;
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving on the track even
            // when the pointer leaves it during a drag.
            _track.MouseLeftButtonDown+=(s,e)=>{dragging=true;_track.CaptureMouse();SetFrom(e.GetPosition(_track).X,false);e.Handled=true;};
            _track.MouseMove+=(s,e)=>{if(dragging)SetFrom(e.GetPosition(_track).X,false);};
            _track.MouseLeftButtonUp+=(s,e)=>{if(!dragging)return;dragging=false;_track.ReleaseMouseCapture();SetFrom(e.GetPosition(_track).X,true);};
            Layout();
        }
        void SetFrom(double x,bool commit){
            // The thumb is 13 wide, so only ActualWidth-13 is travel. Subtracting 6.5, half the
            // thumb, centres the thumb on the pointer. Example: width 113, x=56.5, min 0, max 10
            // gives f=100, u=0.5 and value 5.
            double f=Math.Max(1,_track.ActualWidth-13);
            double u=Math.Max(0,Math.Min(1,(x-6.5)/f));
            _value=_min+(_max-_min)*u;
            if(_fmt=="0")_value=Math.Round(_value);
            Layout();
            if(commit && _changed!=null)_changed(_value);
        }
        void Layout(){
            double f=Math.Max(1,_track.ActualWidth-13);
            // The 1e-9 floor avoids division by zero when min equals max.
            double u=(_value-_min)/Math.Max(1e-9,_max-_min);
            u=Math.Max(0,Math.Min(1,u));
            _thumb.Margin=new Thickness(u*f,0,0,0);
            // The extra 6 makes the fill reach about to the thumb's centre.
            _fill.Width=u*f+6;
            _label.Text=_fmt=="0%"? Math.Round(_value*100)+"%" : _value.ToString(_fmt);
        }
    }
}
