// Does the SIMPL+ program's part: creates AvrClient, prints its reports, connects it to HOST:PORT
// and calls its methods as lines such as "Power 0 1" are typed.
// Usage: dotnet run --project example -- HOST PORT
using Crestron.SimplSharp;
using System;
using System.Linq;
using System.Reflection;
using Zenvatix.SimplSharp.NadAvr;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            AvrClient client = new AvrClient();
            client.ConnectionReport = val => Console.WriteLine("Connection " + val);
            client.ZonePropertyReport = (zone, propId, val) => Console.WriteLine("Zone " + zone + " property " + propId + " = " + val);
            client.Initialise(new SimplSharpString(args[0]), ushort.Parse(args[1]));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                // Only the methods that take ushort arguments, as SIMPL+ calls them.
                MethodInfo method = typeof(AvrClient).GetMethods().FirstOrDefault(m => m.Name == words[0]
                    && m.GetParameters().All(p => p.ParameterType == typeof(ushort)));
                ushort arg;
                if (method == null)
                {
                    Console.WriteLine("No such method: " + words[0]);
                }
                else if (method.GetParameters().Length != words.Length - 1 || !words.Skip(1).All(w => ushort.TryParse(w, out arg)))
                {
                    Console.WriteLine(words[0] + " takes " + method.GetParameters().Length + " numbers from 0 to 65535");
                }
                else
                {
                    method.Invoke(client, words.Skip(1).Select(w => (object)ushort.Parse(w)).ToArray());
                }
            }
        }
    }
}
