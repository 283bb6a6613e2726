/*
 * Lists the possible outcomes of one check; Pending, at zero, is the default value.
 */
namespace ApartmentValidation  {
    internal enum CheckStatus {
        Pending = 0,
        Passed = 1,
        Failed = 2,
        Skipped = 3,
        Warning = 4,
        Deferred = 5,
        Critical = 6
    }
}
