using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace TalleZa
{
    public static class EvneRexAPI_ErrorHandler
    {
        public static ValidationResult Check(bool[] predicates, API_Error[] potentialErrors, bool consoleOutput = false, [CallerFilePath] string fp = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            ValidationResult result = new();

            for (int i = 0; i < predicates.Length; i++)
            {
                if (!predicates[i])
                {
                    API_Error e = i < potentialErrors.Length ? potentialErrors[i] : API_Error.FALLBACK;
                    result.AddError(e);
                }
            }
            foreach (var error in result.Errors)
            {
                LoggerService.LogError(GetDescription(error), Path.GetFileNameWithoutExtension(fp), consoleOutput, memberName, lineNumber);
            }
            return result;
        }
        public static ValidationResult Check(bool[] predicates, API_Error[] potentialErrors, out API_Error error, bool consoleOutput = false, [CallerFilePath] string fp = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
        {
            ValidationResult check = Check(predicates, potentialErrors, consoleOutput, fp, memberName, lineNumber);
            error = check.IsValid ? API_Error.NO_ERROR : check.Errors.FirstOrDefault();
            return check;
        }

        public static string GetDescription(Enum value)
        {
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
