using System;

namespace HSUtils
{
    /// <summary>
    /// The exception thrown inside the smart card libraries; it carries the <see cref="CommonReturnCode"/>
    /// that the catching method hands back to its caller.
    /// </summary>
    public class CommonException : Exception
    {
        /// <summary>
        /// Creates the exception with its message and the return code it stands for.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="returnCode"></param>
        public CommonException(string message, CommonReturnCode returnCode) : base(message)
        {
            this.returnCode = returnCode;
        }

        /// <summary>
        /// The return code that this exception stands for.
        /// </summary>
        public CommonReturnCode returnCode { get; }
    }
}
