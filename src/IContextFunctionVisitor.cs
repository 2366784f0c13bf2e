/*
 * Single-method visitor receiving a context function's name and the Action that runs it.
 */
using System;

public interface IContextFunctionVisitor
{
	void VisitContextFunction(string name, Action function);
}
