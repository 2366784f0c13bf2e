/*
 * Item type contract combining subject, valuable, filter and deal roles, adding a definition, an
 * item factory, category tests, icon data and related-type visiting.
 */
using System;
using UnityEngine;

public interface IItemType : ISubject, IPawnValuable, IItemFilter, IDealOn
{
	ItemType definition { get; }

	Item NewItem();

	bool IsConcrete();

	bool IsSubject();

	bool Is(ItemCategory category);

	bool UseFactionOwnership();

	/// <summary>
	/// ISubject, IItemFilter and IDealOn declare the same GetName, so one public method satisfies
	/// all four.
	/// </summary>
	string GetName();

	Texture GetIcon();

	Color GetIconColor();

	void VisitRelatedTypes(Action<IItemType> visitor);
}
