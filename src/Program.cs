/*
 * The program's entry point: hands the command line to Game.Run.
 */
using System;

namespace Maneside
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args) => Game.Run(args);
    }
}
