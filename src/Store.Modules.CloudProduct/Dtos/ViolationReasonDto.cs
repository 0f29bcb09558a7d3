/*
 * Exposes a violation reason's ID, its name and whether it counts as a violation.
 */
namespace Store.Modules.CloudProduct.Dtos;

public class ViolationReasonDto {
    public uint Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool IsViolation { get; set; }
}
