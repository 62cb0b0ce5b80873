/*
 * Enumerations shared by the slide model: element and shape kinds, slide transitions, decor layout
 * and vertical text alignment.
 */
namespace Dratazo.Present;


public enum ElementKind { Text, Shape, Picture }

public enum ShapeKind { Rectangle, RoundedRectangle, Ellipse, Triangle, Arrow, Line, Star }

public enum TransitionKind { None, Fade, Push }

public enum Decor { None, LeftBand, BottomBar, TopBand, Corner, Frame }

public enum VAlign { Top, Middle, Bottom }
