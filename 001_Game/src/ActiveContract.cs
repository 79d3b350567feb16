/*
 * Plain serializable record of one contract: quest id, state, last progress, taken-at text and
 * server id.
 */
using System;

[Serializable]
public class ActiveContract
{
    public string questId;
    public ContractState state;
    public int lastProgress;
    public string takenAt;
    public long serverId;
}
