/// <summary>
/// Six sample sources, matching QuestSampleType member by member, with None first.
/// </summary>
public enum QuestSampleSource { None, SlimeFamily, SplitterFamily, SporekinFamily, BossSlime, RedDragon }
