/// <summary>
/// Three command delegates: one consumes a Command, two produce one, one taking the owning
/// Character.
/// </summary>
public delegate void CommandDelegate(Command command);

public delegate Command CommandGetOrIssueDelegate();

public delegate Command CommandIssueMicroDelegate(Character owner);
