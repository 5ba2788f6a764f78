namespace HSUtils
{
    using System;

    /// <summary>
    /// Exception carrying the return code that the catching method answers.
    /// </summary>
    public class CommonException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">Message to log.</param>
        /// <param name="returnCode">Code the catching method answers.</param>
        public CommonException(String message, CommonReturnCode returnCode) : base(message)
        {
            this.returnCode = returnCode;
        }

        /// <summary>
        /// Code the catching method answers.
        /// </summary>
        public CommonReturnCode returnCode;
    }
}
