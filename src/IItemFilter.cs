/*
 * Item filter contract: test inclusion of an IItemType, visit each included type, and name.
 */
using System;

public interface IItemFilter
{
	bool Includes(IItemType type);

	void Visit(Action<IItemType> visitor);

	string GetName();
}
