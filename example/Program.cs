/*
 * Runs the provider's controller from standard input, one command a line, and prints each result.
 * Main splits each line into a command word and the rest, Run maps the command onto the newest
 * controller on the stack, and Print with Format turns the result into text. Connect pushes a
 * controller and disconnect pops one, so later commands always go to the most recent connection. A
 * failing command prints one error line and the loop goes on. At end of input every controller
 * still on the stack is disconnected, newest first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CaoProv.EchonetLite;
using ORiN2.ManagedCaoProvBase;

namespace Example
{
    /// <summary>
    /// Does the CAO engine's part: reads one command a line from standard input, calls the
    /// provider's controller and prints what comes back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Each connect stacks a new controller; the commands use the latest, and disconnect
        /// takes it off.
        /// </summary>
        private static readonly Stack<CaoManagedProvController> _controllers = new Stack<CaoManagedProvController>();

        public static void Main()
        {
            string line;
            // ReadLine gives null at end of input, which ends the loop and leads on to the final
            // disconnects.
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 2);
                // A blank or all-space line trims to "", which splits to a single empty word and
                // is skipped.
                if (words[0].Length == 0)
                {
                    continue;
                }
                string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
                try
                {
                    Print(Run(words[0], rest));
                }
                catch (Exception ex)
                {
                    // This also catches Pop or Peek on an empty stack, which throw
                    // InvalidOperationException, and unknown commands.
                    Console.WriteLine("error: {0}: {1}", ex.GetType().Name, ex.Message);
                }
            }
            while (_controllers.Count > 0)
            {
                _controllers.Pop().Disconnect();
            }
        }

        private static object Run(string command, string rest)
        {
            // Only the commands after connect use these words; connect passes the rest unsplit as
            // its option string.
            var args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "connect":
                    var controller = new CaoManagedProvController();
                    // The handler is attached before Connect, so any message raised from then on
                    // is printed; the number shows as two hex digits and an array value as
                    // tab-separated fields.
                    controller.OnMessage += message => Console.WriteLine("message 0x{0:X2} {1}", message.Number, Format(message.Value));
                    controller.Connect("ECHONETLite", rest);
                    // The controller is pushed only after Connect returns, so a failed connect
                    // leaves the stack unchanged.
                    _controllers.Push(controller);
                    return "ok";
                case "disconnect":
                    _controllers.Pop().Disconnect();
                    return "ok";
                case "execute":
                    return _controllers.Peek().Execute(Arg(args, 0), Arg(args, 1));
                case "names":
                    return _controllers.Peek().get_VariableNames(string.Empty);
                case "help":
                    return _controllers.Peek().Help;
                case "get":
                    return _controllers.Peek().AddVariable(Arg(args, 0), Arg(args, 1)).Value;
                case "put":
                    // For put the value is the second word and the option the third, unlike get,
                    // where the option is second: "put @SetTemperatureValue 26" assigns the string
                    // "26" with an empty option.
                    _controllers.Peek().AddVariable(Arg(args, 0), Arg(args, 2)).Value = Arg(args, 1);
                    return "ok";
                default:
                    throw new ArgumentException("unknown command " + command);
            }
        }

        private static string Arg(string[] args, int index)
        {
            // A missing word becomes an empty string instead of throwing.
            return args.Length > index ? args[index] : string.Empty;
        }

        /// <summary>
        /// An array prints element by element, a line each; a row's fields go between tabs.
        /// </summary>
        private static void Print(object result)
        {
            var rows = result as Array;
            if (rows == null)
            {
                Console.WriteLine(Format(result));
                return;
            }
            foreach (var row in rows)
            {
                Console.WriteLine(Format(row));
            }
        }

        private static string Format(object value)
        {
            var fields = value as IEnumerable;
            // A string is excluded because it is itself IEnumerable; without this check "ok" would
            // print as "o\tk". A null value gives an empty line.
            if (value is string || fields == null)
            {
                return Convert.ToString(value);
            }
            // Each field prints through ToString, so a byte[] { 0x01, 0x30 } row prints as
            // "1\t48".
            return string.Join("\t", fields.Cast<object>());
        }
    }
}
