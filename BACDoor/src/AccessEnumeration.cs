/*
 * Declares three access kinds, R, W and S, with no behaviour attached to them.
 */
namespace BACDoor {
    public enum AccessEnumeration { R, W, S };
}
