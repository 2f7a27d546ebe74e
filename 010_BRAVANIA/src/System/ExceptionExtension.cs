/*
 * Turns an exception and its chain of inner exceptions into one multi-line text for logs, giving
 * the source, message and stack trace at each level.
 */
namespace System
{
    public static class ExceptionExtension
    {
        /// <summary>
        /// Every line begins with a CRLF, so the result opens with a line break. A blank or missing
        /// field prints as the word null, and a null exception yields "Exception is null.".
        /// </summary>
        public static string GetInnerException(this Exception exception)
        {
            string strExceptionMsg = string.Empty;
            if (exception != null)
            {
                Exception ex = exception;
                string indent = "   "; // For formatting purposes
                string source = String.IsNullOrWhiteSpace(exception.Source) ? "null" : exception.Source;
                string message = String.IsNullOrWhiteSpace(exception.Message) ? "null" : exception.Message;
                string stackTrace = String.IsNullOrWhiteSpace(exception.StackTrace) ? "null" : exception.StackTrace;

                strExceptionMsg += ("\r\nSource: " + source);
                strExceptionMsg += ("\r\nMessage: " + message);
                strExceptionMsg += ("\r\nStack trace: " + stackTrace);
                // Walks the chain until InnerException is null, indenting each level three spaces
                // more than the one before. With two nested inner exceptions, the first inner
                // block is indented three spaces and the second six.
                while (ex.InnerException != null)
                {
                    string innerSource = String.IsNullOrWhiteSpace(ex.InnerException.Source) ? "null" : ex.InnerException.Source;
                    string innerMessage = String.IsNullOrWhiteSpace(ex.InnerException.Message) ? "null" : ex.InnerException.Message;
                    string innerStackTrace = String.IsNullOrWhiteSpace(ex.InnerException.StackTrace) ? "null" : ex.InnerException.StackTrace;

                    strExceptionMsg += ("\r\n" + indent + "--- Inner Exception ---");
                    strExceptionMsg += ("\r\n" + indent + "Source: " + innerSource);
                    strExceptionMsg += ("\r\n" + indent + "Message: " + innerMessage);
                    strExceptionMsg += ("\r\n" + indent + "Stack trace: " + innerStackTrace);
                    ex = ex.InnerException;
                    indent += "   ";
                }
            }
            else
            {
                strExceptionMsg = "Exception is null.";
            }
            return strExceptionMsg;
        }
    }
}
