namespace Belrorel.Pos.Domain.Common;

/// <summary>
/// Ways inventory cost can be valued, numbered from 1.
/// </summary>
public enum InventoryValuationMethod
{
    Fifo = 1,
    Lifo = 2,
    WeightedAverage = 3,
    SpecificIdentification = 4,
}
