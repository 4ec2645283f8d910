/*
 * Checks a set of boolean conditions against a parallel array of error codes. Each failed
 * condition adds one error to a ValidationResult, and each error's description is logged with the
 * caller's file name, member and line. The out overload takes the same path and also reports the
 * first error, or NO_ERROR when nothing failed.
 */
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TalleZa
{
    public static class EvneRexAPI_ErrorHandler
    {
        public static ValidationResult Check(bool[] checks, API_Error[] @throw, bool consoleOutput = false, [CallerFilePath] string fp = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            ValidationResult result = new();

            for (int i = 0; i < checks.Length; i++)
            {
                if (!checks[i])
                {
                    // Errors pair with checks by index, and a failed check with no matching entry
                    // gets FALLBACK: checks [true, false, false] with errors [A, B] yield B, then
                    // FALLBACK.
                    API_Error e = i < @throw.Length ? @throw[i] : API_Error.FALLBACK;
                    result.AddError(e);
                }
            }
            foreach (var error in result.Errors)
            {
                LoggerService.LogError(GetDescription(error), Path.GetFileNameWithoutExtension(fp), consoleOutput, memberName, lineNumber);
            }
            return result;
        }
        public static ValidationResult Check(bool[] checks, API_Error[] @throw, out API_Error @out, bool consoleOutput = false, [CallerFilePath] string fp = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            // Caller information is passed on explicitly so the log names the original caller
            // rather than this overload.
            ValidationResult check = Check(checks, @throw, consoleOutput, fp, memberName, lineNumber);
            @out = check.IsValid ? API_Error.NO_ERROR : check.Errors.FirstOrDefault();
            return check;
        }

        public static string GetDescription(Enum value)
        {
            // Falls back to the enum's name when the value matches no declared field, as with a
            // combined flag value, or when the field has no Description attribute.
            System.Reflection.FieldInfo fi = value.GetType().GetField(value.ToString());
            DescriptionAttribute? attribute = fi?.GetCustomAttribute<DescriptionAttribute>();
            if (attribute != null)
            {
                return attribute.Description;
            }
            return value.ToString();
        }

    }
    public class ValidationResult
    {
        public bool IsValid => Errors.Count == 0;
        public List<API_Error> Errors { get; } = [];
        public void AddError(API_Error error) => Errors.Add(error);
    }
}
