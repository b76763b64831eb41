namespace RandomNumberGenerator
{
    using System;

    public class Program
    {
        /// <summary>
        /// Prints a value in [0, max) and returns it as the exit code; max defaults to 5, e.g. "10"
        /// yields 0 to 9.
        /// </summary>
        public static int Main(string[] args)
        {
            Random randomizationObject = new Random();

            int randomValue = 0;
            
            // if no arguments is provided, use default value
            if (args.Length == 0)
                 randomValue = randomizationObject.Next(5);
            // else use user provided max value
            else
                randomValue = randomizationObject.Next(Convert.ToInt32(args[0]));

            // print to console
            Console.WriteLine(randomValue.ToString());

            // Exit code equals the printed number, so callers can read it without parsing output.
            return randomValue;
        }
    }
}
