/*
 * Save contract that supplies a data reference's Type and string key for lookup.
 */
using System;

public interface IOctSaveAsDataRef
{
	Type DataRefType();

	string DataRefKey();
}
