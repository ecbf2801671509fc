namespace OrderDesk.Rules
{
    /// <summary>
    /// The business rules of the Customers data controller (its handler).
    /// </summary>
    public partial class CustomersBusinessRules
    {
    }
}
