using System;
using Selretec.Validator;

namespace ValidatorExample
{
    /// <summary>
    /// A short host program that builds its own licence request with Selretec.Validator.
    /// </summary>
    public class Program
    {
        #region Methods
        /// <summary>
        ///     With no argument calls isAuthorized(); with one, isAuthorized(type) (0= offline request, 1= online request).
        ///     Prints the request, or the validator's log when the request is empty.
        /// </summary>
        public static void Main(string[] args)
        {
            string request = args.Length == 0
                ? classValidator.isAuthorized()
                : (string)classValidator.isAuthorized(int.Parse(args[0]));

            Console.WriteLine(request == string.Empty ? classValidator.sb.ToString() : request);
        }
        #endregion
    }
}
