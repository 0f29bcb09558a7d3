using System.ComponentModel.DataAnnotations;

namespace MAX.Framework.Validation
{
    /// <summary>
    /// Manual runtime validation for request models.
    /// </summary>
    public static class RequestValidator
    {
        public static void Validate(object request)
        {
            ArgumentNullException.ThrowIfNull(request);
            Validator.ValidateObject(request, new ValidationContext(request), validateAllProperties: true);
        }

        public static bool TryValidate(object request, out IReadOnlyList<ValidationResult> errors)
        {
            ArgumentNullException.ThrowIfNull(request);
            var results = new List<ValidationResult>();
            var valid = Validator.TryValidateObject(request, new ValidationContext(request), results, validateAllProperties: true);
            errors = results.AsReadOnly();
            return valid;
        }
    }
}
