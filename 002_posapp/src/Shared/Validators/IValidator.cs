namespace pos_app.Shared.Validators
{
    /// <summary>
    /// A pre-save rule checker.
    /// </summary>
    /// <typeparam name="T">The entity kind the rules cover.</typeparam>
    public interface IValidator<T>
    {
        /// <summary>Every failed rule, or a passing result.</summary>
        ValidationResult Validate(T entity);
    }
}
