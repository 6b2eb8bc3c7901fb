/*
 * Two internal enums: four switch visual styles and three switch modes.
 */
namespace DoorSwitch;

internal enum SwitchVisualStyle
{
    WoodLever,
    IronButton,
    RuneSwitch,
    Bookshelf
}

internal enum SwitchMode
{
    Toggle,
    Open,
    Close
}
