/*
 * Orders checking depth from None to Full, with numeric values rising as depth increases.
 */
namespace ApartmentValidation;

internal enum ValidationLevel {
    None = 0,
    Basic = 1,
    Standard = 2,
    Full = 3
}
