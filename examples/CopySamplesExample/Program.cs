using System;
using log4net.Config;
using TrebuchetCore;

namespace CopySamplesExample
{
    /// <summary>
    /// Does the calling program's part at start-up: copies the samples when needed, then tells where they are.
    /// </summary>
    public static class Program
    {
        /// <param name="args">Registry name, samples folder name and source folder.</param>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: CopySamplesExample <registry name> <samples folder name> <source folder>");
                return 2;
            }
            BasicConfigurator.Configure();
            var need = CopySamples.NeedToCopyOrUpdate(args[0], args[1], args[2]);
            Console.WriteLine("Need to copy or update: {0}", need);
            if (need)
                CopySamples.Copy(args[0], args[1], args[2]);
            Console.WriteLine("Samples folder: {0}", CopySamples.GetSamplesRootFolder(args[0]));
            return 0;
        }
    }
}
