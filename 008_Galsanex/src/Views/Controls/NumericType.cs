namespace Galsanex.Views.Controls
{
    /// <summary>
    /// Kind of number a numeric entry accepts: whole numbers only, or numbers with decimals.
    /// </summary>
    public enum NumericType
    {
        Integer,
        Decimal
    }
}
