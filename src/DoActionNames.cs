/*
 * Lists six numbered actions, 0 through 5, each carrying a Description attribute with readable
 * text for it.
 */
using System.ComponentModel;

namespace TopazHD
{
  [Description("Supported actions")]
  public enum DoActionNames
  {
    /// <summary>
    /// Zero is the enum's default value, so an unset DoActionNames variable reads as ShowNone.
    /// </summary>
    [Description("Delete any image shown before.")]
    ShowNone = 0, 
    [Description("Show the desired display.")]
    ShowDisplay = 1, 
    [Description("Show the desired window.")]
    ShowWindow = 2, 
    [Description("Draws a focus rectangle around the specified bounds.")]
    Focus = 3, 
    [Description("Put the GemViewDevice plugin into Idle.")]
    Idle = 4, 
    [Description("Check whether the GemViewDevice plugin is in idle.")]
    IsIdle = 5, 
  }
}
