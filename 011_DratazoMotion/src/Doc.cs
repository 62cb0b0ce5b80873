namespace Dratazo.Motion {
    /// <summary>How a layer is composited onto what lies beneath it.</summary>
    public enum BlendMode { Normal, Add, Multiply, Screen }

    /// <summary>What part of the document a change touched.</summary>
    public enum Change { Structure, Values, Time, Selection }

    /// <summary>How a keyframe eases into the next.</summary>
    public enum EaseType { Linear, Ease, Custom }

    /// <summary>The kinds of effect a layer can carry.</summary>
    public enum EffectKind { DropShadow, Blur, Glow, ColorOverlay, GradientFill }

    /// <summary>Output formats for rendering.</summary>
    public enum ExportFormat { Mp4, WebM, Gif, PngSequence }

    /// <summary>What a layer holds.</summary>
    public enum LayerKind { Text, Shape, Solid, Image, Null, Precomp, Blur }

    /// <summary>How a property's value and its editor behave.</summary>
    public enum PropKind { Number, Percent, Angle, Point, Size, Color }

    /// <summary>What a timeline row represents.</summary>
    public enum RowKind { Layer, Group, Prop }
}
