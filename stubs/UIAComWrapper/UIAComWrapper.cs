// Replacement for the UIAComWrapper package, which is not served. There is no UI Automation on
// this machine: no window has an element, so every path search ends without one.
namespace UIAComWrapper;

public sealed class ControlType
{
    public static readonly ControlType Pane = new ControlType();
    public static readonly ControlType ToolBar = new ControlType();
    public static readonly ControlType Group = new ControlType();
    public static readonly ControlType Edit = new ControlType();
}

public sealed class AutomationElement
{
    public ControlType ControlType { get; init; }
    public string Name { get; init; }
    public string Value { get; init; }
    public List<AutomationElement> Children { get; } = new List<AutomationElement>();

    public static AutomationElement FromHandle(IntPtr windowHandle) => null;

    public AutomationElement FindFirstChild(ControlType controlType, string name) =>
        Children.FirstOrDefault(child => child.ControlType == controlType && (name == null || child.Name == name));
}
