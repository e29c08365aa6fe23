/*
 * Writes each log string to the console on its own line.
 */
using System;

public class Logger
{
    public static void Log(string s)
    {
      System.Console.WriteLine("" + s);
    }
}
