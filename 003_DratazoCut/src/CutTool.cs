/*
 * Declares the two CutTool values; Select comes first, so it is the enum's default value.
 */
using Dratazo.Common;

namespace Dratazo.Cut {
    public enum CutTool { Select, Razor }
}
