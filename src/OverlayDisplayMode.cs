/*
 * Names three display modes for an overlay: basic, icon-only, smart border.
 */
namespace dravofen;

public enum OverlayDisplayMode
{
    Basic,
    IconOnly,
    SmartBorder
}
