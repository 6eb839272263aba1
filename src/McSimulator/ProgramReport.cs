/*
 * The self-test side of Program: the host the MC self-test connects to, taken from App.config,
 * and the report that prints each check and counts the failures.
 */
using System;
using System.Configuration;

namespace zenrelin.McSimulator
{
    internal static partial class Program
    {
        private static string Host
        {
            get { return ConfigurationManager.AppSettings["McHost"] ?? McHost; }
        }

        private static int RunAndReport(string tag, SelfTestItem[] items)
        {
            int failures = 0;
            foreach (var item in items)
            {
                if (!item.Pass) failures++;
                Console.WriteLine("[" + tag + "] " + (item.Pass ? "PASS" : "FAIL") + "  " + item.Name + "  " + item.Detail);
            }
            Console.WriteLine("[" + tag + "] " + (items.Length - failures) + "/" + items.Length + " passed");
            if (failures != 0) Environment.ExitCode = 1;
            return failures;
        }
    }
}
