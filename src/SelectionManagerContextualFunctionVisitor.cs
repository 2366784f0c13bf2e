/*
 * Registers each visited name and action as a ContextualFunction on the shared SelectionManager.
 */
using System;
using Oct.Selection;

public class SelectionManagerContextualFunctionVisitor : IContextFunctionVisitor
{
	public void VisitContextFunction(string name, Action function)
	{
		Manager<SelectionManager>.Instance.AddContextualFunction(new ContextualFunction(name, function));
	}
}
