/// <summary>
/// Six sample types, matching QuestSampleSource member by member, with None first.
/// </summary>
public enum QuestSampleType { None, SlimeSample, SplitterSample, SporekinSample, BossSlimeSample, DragonScale }
