using System;
using System.Reflection;

/// <summary>
/// The start: fills StorageTests' field types once, then runs each driver method named on the
/// command line as Class.Method (a method taking an argument gets 0), printing
/// "name: done" or "name: failed: message". Returns the number that failed.
/// </summary>
internal static class Program
{
    static int Main(string[] args)
    {
        new StorageTests().InitializeFieldTypes();
        int failed = 0;
        foreach (string name in args)
        {
            try
            {
                int dot = name.LastIndexOf('.');
                Type type = dot < 0 ? null : typeof(Program).Assembly.GetType(name.Substring(0, dot));
                MethodInfo method = type == null ? null : type.GetMethod(name.Substring(dot + 1));
                if (method == null)
                {
                    throw new MissingMethodException("no driver method " + name);
                }

                object target = method.IsStatic ? null : Activator.CreateInstance(type);
                object[] arguments = method.GetParameters().Length == 0 ? null : new object[] { 0 };
                method.Invoke(target, arguments);
                Console.WriteLine(name + ": done");
            }
            catch (Exception e)
            {
                Exception cause = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.WriteLine(name + ": failed: " + cause.Message);
                failed++;
            }
        }

        return failed;
    }
}
