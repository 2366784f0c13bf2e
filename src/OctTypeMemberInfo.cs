/*
 * Wraps one field or property and builds fast untyped accessors for it from expression trees,
 * compiling each only on first use and caching the delegate. The getter takes any object and
 * returns the member's value boxed, and the setter takes an object and a value and assigns it, so
 * reflection callers can read or write members without knowing their types.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

public class OctTypeMemberInfo {
	public MemberInfo member { get; private set; }
	public OctTypeInfo containingType { get; private set; }

	Func<object, object> _getter;
	public Func<object, object> getter {
		get {
			if (_getter == null) {
				ParameterExpression instanceParameter = Expression.Parameter(typeof(object), "instance");
				// A boxed value type must be unboxed to reach its members, while a reference type
				// is just cast to the declaring type.
				Expression instanceExpression = member.DeclaringType.IsValueType ? Expression.Unbox(instanceParameter, member.DeclaringType) : Expression.Convert(instanceParameter, member.DeclaringType);
				Expression setExpression = null;
				FieldInfo fieldInfo = member as FieldInfo;
				if (fieldInfo != null) {
					setExpression = Expression.Field(instanceExpression, fieldInfo);
				}
				else {
					PropertyInfo propertyInfo = member as PropertyInfo;
					if (propertyInfo != null) {
						MethodInfo propertyGetterInfo = propertyInfo.GetMethod;
						// A property declared without a get accessor borrows the getter of the
						// nearest base type declaring the same name.
						if (propertyGetterInfo == null) {
							for (Type baseType = propertyInfo.DeclaringType.BaseType; baseType != null; baseType = baseType.BaseType) {
								PropertyInfo baseTypePropertyInfo = baseType.GetProperty(propertyInfo.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.FlattenHierarchy);
								if (baseTypePropertyInfo != null) {
									propertyGetterInfo = baseTypePropertyInfo.GetMethod;
									break;
								}
							}
						}
						setExpression = Expression.Call(instanceExpression, propertyGetterInfo);
					}
				}
				// Boxes value-type results so every member returns object.
				Expression boxExpression = Expression.TypeAs(setExpression, typeof(object));
				_getter = Expression.Lambda<Func<object, object>>(boxExpression, instanceParameter).Compile();
			}
			return _getter;
		}
	}

	Action<object, object> _setter;
	public Action<object, object> setter {
		get {
			if (_setter == null) {
				ParameterExpression instanceParameter = Expression.Parameter(typeof(object), "instance");
				ParameterExpression valueParameter = Expression.Parameter(typeof(object), "value");
				Expression instanceExpression = member.DeclaringType.IsValueType ? Expression.Unbox(instanceParameter, member.DeclaringType) : Expression.Convert(instanceParameter, member.DeclaringType);
				// The incoming value is cast or unboxed to the member's type, so a value of the
				// wrong type throws when the setter is called.
				Expression boxExpression = Expression.Convert(valueParameter, MemberInfoExts.MemberType(member));
				Expression setExpression = null;
				FieldInfo fieldInfo = member as FieldInfo;
				if (fieldInfo != null) {
					setExpression = Expression.Assign(Expression.Field(instanceExpression, fieldInfo), boxExpression);
				}
				else {
					PropertyInfo propertyInfo = member as PropertyInfo;
					if (propertyInfo != null) {
						// Unlike the getter, no base type is searched for the set accessor.
						setExpression = Expression.Call(instanceExpression, propertyInfo.SetMethod, boxExpression);
					}
				}
				_setter = Expression.Lambda<Action<object, object>>(setExpression, instanceParameter, valueParameter).Compile();
			}
			return _setter;
		}
	}

	public OctTypeMemberInfo(MemberInfo member, OctTypeInfo containingType) {
		this.member = member;
		this.containingType = containingType;
	}
}
