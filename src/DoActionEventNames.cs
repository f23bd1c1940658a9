using System.ComponentModel;

namespace TopazHD
{
  /// <summary>
  /// The tests expect DoAction events named WINDOWHANDLE, SCROLLUP and SCROLLDOWN, the same as
  /// these members.
  /// </summary>
  [Description("Action")]
  public enum DoActionEventNames
  {
    /// <summary>
    /// Checks the host whether it supports passing its document window handle via DoAction method.
    /// </summary>
    [Description("Checks the host whether it supports passing its document window handle via DoAction method.")]
    WINDOWHANDLE = 0, 
    [Description("Notify that Scroll up button is clicked")]
    SCROLLUP = 1, 
    [Description("Notift the sroll down button is clicked.")]
    SCROLLDOWN = 2, 
  }
}
