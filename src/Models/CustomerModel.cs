/*
 * Immutable customer record whose id, name and display initials are set once at creation.
 */
namespace CybeZa.WPF.Models;

public class CustomerModel
{
    public int Id { get; init; }
    public required string Name { get; init; }
    public required string Initials { get; init; }
}
