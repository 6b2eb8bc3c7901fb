using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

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
