// SplitterTier — size ladder, ordered largest → smallest.
public enum SplitterTier { King, Medium, Small }
