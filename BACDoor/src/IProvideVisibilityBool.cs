/*
 * Exposes a readable and writable IsVisible flag to implementing types.
 */
namespace BACDoor {
    public interface IProvideVisibilityBool {
        bool IsVisible { get; set; }
    }
}
