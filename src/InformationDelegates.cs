/// <summary>
/// Two Information delegates: a bool filter predicate and a void visitor for each item.
/// </summary>
public delegate bool InformationFilter(Information information);

public delegate void InformationVisitor(Information information);
