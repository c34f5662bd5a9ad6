/*
 * Wraps a student-pass failure with a base localization key and a numeric error code, which
 * StudentPassController turns into a localized error dialog.
 */
using System;

namespace TellaRel.StudentPass
{
    public class StudentPassException : Exception
    {
        public string TitleLocalizationKey;
        public string MessageLocalizationKey;
        public int ErrorCode;

        public StudentPassException(string localizationKey, int errorCode, Exception innerException) : base(innerException.Message, innerException)
        {
            // A base key "x" becomes "x_title" and "x_message". innerException must not be null,
            // because its Message is read in the base call.
            TitleLocalizationKey = localizationKey + "_title";
            MessageLocalizationKey = localizationKey + "_message";
            ErrorCode = errorCode;
        }
    }
}
