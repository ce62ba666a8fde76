using System;
using System.Reflection;
using SanNaviMailer;

namespace MailerClient
{
    /// <summary>
    /// Plays the part of a COM client: it creates a Mailer and calls iNaviMailer members by name, as
    /// IDispatch does. Each word of the command line is a member's name, followed by that member's
    /// arguments: strings as given, "true" or "false" for a bool.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            iNaviMailer mailer = new Mailer();
            for (int i = 0; i < args.Length;)
            {
                MethodInfo member = typeof(iNaviMailer).GetMethod(args[i++]);
                ParameterInfo[] parameters = member.GetParameters();
                object[] values = new object[parameters.Length];
                for (int p = 0; p < parameters.Length; p++)
                    values[p] = parameters[p].ParameterType == typeof(bool) ? (object)bool.Parse(args[i++]) : args[i++];
                member.Invoke(mailer, values);
            }
        }
    }
}
