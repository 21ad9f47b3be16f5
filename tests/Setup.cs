using System;
using System.Reflection;
using System.Windows.Forms;

// Mono's WinForms keeps one display connection for the process, so forms are made on one thread at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Reaches the installer's private form and its members by reflection, as the tests need them.
/// </summary>
static class Setup {
    public static readonly Type Form = Assembly.Load("NirmanSetup").GetType("NirmanWindowsSetup", true);
    public static readonly string Exe = Form.Assembly.Location;
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    public static Form Create() { return (Form)Activator.CreateInstance(Form, true); }
    public static object Get(object form, string name) { return Form.GetField(name, Private).GetValue(form); }
    public static void Set(object form, string name, object value) { Form.GetField(name, Private).SetValue(form, value); }
    /// <summary>
    /// Calls a private method and returns the message of what it threw, or null when it returned.
    /// </summary>
    public static string Call(object form, string name, params object[] args) {
        try { Form.GetMethod(name, Private).Invoke(form, args); return null; } catch (TargetInvocationException ex) { return ex.InnerException.Message; }
    }
}
