using System;
using System.Linq;
using System.Reflection;

/// <summary>
/// Does the desktop tool's part: creates TFSWorkItemLink32, connects to the collection URI of args[0],
/// then calls the ITFSWorkItemLink32 member named by args[1] with the remaining arguments
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        ITFSWorkItemLink32 link = new TFSWorkItemLink.TFSWorkItemLink32();

        Console.WriteLine("InitializeURI: " + link.InitializeURI(args[0]));

        if (args.Length > 1)
        {
            MethodInfo member = typeof(ITFSWorkItemLink32).GetMethods().First(method => method.Name == args[1] && method.GetParameters().Length == args.Length - 2);
            object[] values = member.GetParameters().Select((parameter, i) => Convert.ChangeType(args[i + 2], parameter.ParameterType)).ToArray();
            object result = member.Invoke(link, values);

            Console.WriteLine(args[1] + ": " + (result is string[] ? string.Join(Environment.NewLine, (string[])result) : result));
        }

        Console.WriteLine("LastError: " + link.LastError());
    }
}
