namespace ZalraRia.Barter.Trading;

/// <summary>
/// How a sell offer sells: one unstackable <see cref="Item"/>, all whole lots (<see cref="Lot"/>),
/// one lot (<see cref="SingleLot"/>), one of a stackable item's <see cref="Combined"/> stacks.
/// </summary>
public enum SellKind { Item, Lot, SingleLot, Combined, Equipment }
