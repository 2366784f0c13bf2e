/*
 * Caches reflection data for one type: its instance fields and properties by name, lazily found
 * constructors taking the save initializer, the global initializer or nothing, and a link to its
 * base type's info. Member lookups walk that base chain, whose infos come from OctTypeManager.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

public class OctTypeInfo : IOctSaveIgnore {
	static Type[] saveConstructorParams;
	static Type[] globalsConstructorParams;
	static Type[] emptyConstructorParams;

	public Type type { get; private set; }

	public OctTypeInfo baseInfo { get; private set; }

	ConstructorInfo _saveConstructor;
	public ConstructorInfo saveConstructor {
		get {
			// A missing constructor leaves the cache null, so the lookup repeats on each access;
			// the same holds for the two properties below.
			if (_saveConstructor == null) {
				if (saveConstructorParams == null) {
					saveConstructorParams = new Type[1] { typeof(OctSaveInitializer) };
				}
				_saveConstructor = type.GetConstructor(saveConstructorParams);
			}
			return _saveConstructor;
		}
	}

	ConstructorInfo _globalsConstructor;
	public ConstructorInfo globalsConstructor {
		get {
			if (_globalsConstructor == null) {
				if (globalsConstructorParams == null) {
					globalsConstructorParams = new Type[1] { typeof(OctDatGlobalInitializer) };
				}
				_globalsConstructor = type.GetConstructor(globalsConstructorParams);
			}
			return _globalsConstructor;
		}
	}

	ConstructorInfo _emptyConstructor;
	public ConstructorInfo emptyConstructor {
		get {
			if (_emptyConstructor == null) {
				if (emptyConstructorParams == null) {
					emptyConstructorParams = new Type[0];
				}
				_emptyConstructor = type.GetConstructor(emptyConstructorParams);
			}
			return _emptyConstructor;
		}
	}

	public Dictionary<string, OctTypeMemberInfo> members = new Dictionary<string, OctTypeMemberInfo>();

	public OctTypeInfo(Type type) {
		this.type = type;
		if (type.BaseType != null) {
			baseInfo = Manager<OctTypeManager>.Instance.GetInfo(type.BaseType);
		}

		// Only members declared on this type are collected, public or not; a property named like a
		// field replaces that field's entry.
		foreach (FieldInfo fieldInfo in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
			members[fieldInfo.Name] = new OctTypeMemberInfo(fieldInfo, this);
		}
		foreach (PropertyInfo propertyInfo in type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)) {
			members[propertyInfo.Name] = new OctTypeMemberInfo(propertyInfo, this);
		}
	}

	public OctTypeMemberInfo GetMember(string name) {
		OctTypeMemberInfo member;
		// Example: a name declared on a base type misses here and is found by walking baseInfo,
		// reaching null past the root.
		if (members.TryGetValue(name, out member)) {
			return member;
		}
		else if (baseInfo != null) {
			return baseInfo.GetMember(name);
		}
		else {
			return null;
		}
	}
}
