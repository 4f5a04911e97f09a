/*
 * Prints a start message, then blocks until one test exception has been reported.
 */
using System;

namespace EvreTec
{
    public class Program
    {
        public static void Main()
        {
            Console.WriteLine("EvreTec application started.");
            Crashes.TrackError(new Exception("This is a test exception")).Wait();
        }
    }
}
