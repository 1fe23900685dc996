/*
 * Defines protobuf-serializable message types: a batch holding two arrays of item records, each
 * with a label, weight, quantity and cost.
 */
using Lidgren.Network;
using ProtoBuf;

[ProtoContract]
public class ItemBatch
{
    [ProtoMember(1)]
    public ItemRecord[] Items;

    [ProtoMember(2)]
    public ItemRecord[] Extras;
}

[ProtoContract]
public class ItemRecord
{
    [ProtoMember(1)]
    public string Label;

    [ProtoMember(2)]
    public float Weight;

    [ProtoMember(3)]
    public int Quantity;

    [ProtoMember(4)]
    public float Cost;
}
