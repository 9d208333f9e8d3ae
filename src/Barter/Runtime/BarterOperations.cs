/*
 * Names the four barter operations (reserve, finish, list edit and recover) and wraps each id in a
 * Crucible OperationDescriptor. All four share protocol version 1.0, so changing it moves them
 * together.
 */
using System;
using ZalraRia.Cyribex.Crucible;
namespace ZalraRia.Barter.Runtime;
internal static class BarterOperations
{
    internal const string ReserveId = "meadworks.barter.reserve", FinishId = "meadworks.barter.finish", EditListId = "meadworks.barter.edit_list", RecoverId = "meadworks.barter.recover";
    private static readonly Version Protocol = new(1, 0);
    internal static readonly OperationDescriptor Reserve = new(ReserveId, Protocol);
    internal static readonly OperationDescriptor Finish = new(FinishId, Protocol);
    internal static readonly OperationDescriptor EditList = new(EditListId, Protocol);
    internal static readonly OperationDescriptor Recover = new(RecoverId, Protocol);
}
