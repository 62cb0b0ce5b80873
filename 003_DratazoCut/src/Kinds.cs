namespace Dratazo.Cut {
    /// <summary>
    /// Title appears only in ClipKind. A title clip has no source media kind of its own.
    /// </summary>
    public enum MediaKind { Video, Audio, Image }
    public enum ClipKind { Video, Audio, Image, Title }
    /// <summary>
    /// There are only two track kinds, so image and title clips have to sit on one of these.
    /// </summary>
    public enum TrackKind { Video, Audio }
}
