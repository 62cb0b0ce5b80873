namespace Dratazo.PDF
{
    /// <summary>What Exporter wrote: the file and how each page went into it.</summary>
    public class BuildResult
    {
        public byte[] Bytes;
        public int Copied, Rasterised, Blank;

        public string Summary => Copied + " copied, " + Rasterised + " rasterised, " + Blank + " blank";
    }
}
