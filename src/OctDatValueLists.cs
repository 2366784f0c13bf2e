/*
 * Builds or edits a list from parsed operations. Each operation removes, modifies or appends
 * elements in the order given. The operations run on an existing list when one is passed in, so
 * data can layer changes over inherited values.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class OctDatListOperation
{
    public OctDatListOp op;
    public string opProp;
    public string opValue;
    public OctDatValue value;
}

public class OctDatList : OctDatContainer
{
    public List<OctDatListOperation> ops = new List<OctDatListOperation>();

    /// <summary>
    /// Asking for OctDatList itself returns the raw operations unapplied. Otherwise a new list of
    /// the expected type is created only when there is no existing one.
    /// </summary>
    public override object GetValue(Type expectedType, object existing)
    {
        if(expectedType == typeof(OctDatList))
        {
            return this;
        }

        IList list = (IList)existing;

        if (list == null)
        {
            list = (IList)Activator.CreateInstance(expectedType);
        }

        if (list == null)
        {
            Manager<OctDatManager>.Instance.LogError(context, "Failed To create list");
            return null;
        }

        foreach (var op in ops)
        {
            OctDatValue val = op.value;
            if (op.op == OctDatListOp.Remove)
            {
                //remove all w/ given cond
                if (list.Count > 0) {
                    // The condition member is found on the first element's type and its value is
                    // compared as a string. An empty list skips the remove step entirely.
                    var cond = list[0].GetType().TryGetMember(op.opProp);
                    if(cond == null)
                    {
                        Manager<OctDatManager>.Instance.LogError(context, "Condition not found");
                        continue;
                    }

                    for (int i = 0; i < list.Count; i++)
                    {
                        object li = list[i];
                        string val2 = ((string)cond.GetValue(li));
                        if (val2 == op.opValue)
                        {
                            list.RemoveAt(i);
                            // Stepping back after a removal keeps the element that shifted into
                            // this slot from being skipped. For example, removing index 1 of
                            // [a,b,b] checks the new index 1 next.
                            i--;
                        }
                    }
                }
            }
            else if (op.op == OctDatListOp.Modify)
            {
                if (val is OctDatObject)
                {
                    OctDatObject obj = (OctDatObject)val;
                    // A list of OctDatObject holds templates, which this step refuses to edit.
                    if(list is List<OctDatObject>)
                    {
                        Manager<OctDatManager>.Instance.LogError(context, "Cannot modify templates");
                    }
                    else if (list.Count > 0)
                    {
                        var cond = list[0].GetType().TryGetMember(op.opProp);
                        if(cond == null)
                        {
                            Manager<OctDatManager>.Instance.LogError(context, "Condition not found");
                            continue;
                        }

                        for (int i = 0; i < list.Count; i++)
                        {
                            object li = list[i];
                            if (((string)cond.GetValue(li)) == op.opValue)
                            {
                                obj.Apply(li);
                                // Writing the element back makes changes applied to a boxed
                                // value-type element reach the list. Only the first matching
                                // element is modified.
                                list[i] = li;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    Manager<OctDatManager>.Instance.LogError(context, "Can only modify objects");
                }
            }
            else if (op.op == OctDatListOp.Add)
            {
                // For generic lists the value is converted to the element type. Non-generic lists
                // get whatever the value produces with no expected type.
                if (list.GetType().IsGenericType)
                {
                    if (val == null)
                    {
                        list.Add(null);
                    }
                    else
                    {
                        list.Add(val.GetValue(list.GetType().GenericTypeArguments[0], null));
                    }
                }
                else
                {
                    list.Add(val.GetValue(null, null));
                }
            }
        }

        return list;
    }
}
