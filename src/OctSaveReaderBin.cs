/*
 * Rebuilds an object graph from a binary save stream in which every value is tagged by a one-byte
 * OctSaveSerializer.ByteCode followed by its payload. Open checks the version list in the header,
 * reads a 64-bit offset, remembers the position just after it as the start of the member data, and
 * seeks to the offset where the object-creation records begin. CreateObjects then allocates each
 * recorded object into the inherited objects table at its id and seeks back, after which
 * SerializeObjects reads the member records and fills those same instances. Open must run first,
 * and CreateObjects must finish before SerializeObjects, because object references are resolved by
 * id against the table built in the creation pass. Objects whose type info asks for loaded or
 * post-load calls are queued into loadeds and postLoads rather than being called here.
 */
using System;
using UnityEngine;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

public class OctSaveReaderBin : OctSaveReader
{
    /// <summary>
    /// Replaced by a new BinaryReader on each IsCompatible or Open call, and disposed and cleared
    /// by Close.
    /// </summary>
    BinaryReader reader;
    /// <summary>
    /// Stream position just past the offset value in the header, where the member records start;
    /// CreateObjects seeks back here once the creation records are used up.
    /// </summary>
    long serializeOffset;

    /// <summary>
    /// Updated by every ReadByteCode call. SerializeMembers stops by reading the first non-Member
    /// code, so SerializeObject and SerializeStruct check this field afterwards to confirm that the
    /// terminator was EndObj or EndStruct. Any further read made before that check would overwrite
    /// it.
    /// </summary>
    OctSaveSerializer.ByteCode lastByteCode;
    OctSaveSerializer.ByteCode ReadByteCode()
    {
        lastByteCode = (OctSaveSerializer.ByteCode)reader.ReadByte();
        return lastByteCode;
    }

    /// <summary>
    /// Reads one code and steps the position back one byte, so the stream must support seeking; it
    /// does not update lastByteCode.
    /// </summary>
    OctSaveSerializer.ByteCode PeekByteCode()
    {
        OctSaveSerializer.ByteCode code = (OctSaveSerializer.ByteCode)reader.ReadByte();
        reader.BaseStream.Position--;
        return code;
    }

    /// <summary>
    /// Uses the same header checks as Open but returns false instead of throwing, and does not read
    /// the offset value. It leaves the stream positioned just after the ObjectsOffset tag.
    /// </summary>
    public override bool IsCompatible(Stream stream)
    {
        base.IsCompatible(stream);
        reader = new BinaryReader(stream);

        //Versions
        if (ReadByteCode() != OctSaveSerializer.ByteCode.Versions) return false;
        if (ReadByteCode() != OctSaveSerializer.ByteCode.BeginArray) return false;
        // The BeginArray tag has already been consumed, so SerializeArray starts at the element
        // type record.
        string[] versions = SerializeArray() as string[];
        // The two loops together require set equality in both directions, with duplicates ignored:
        // file {a,b} against system {a,b} passes, while file {a} against system {a,b} fails in the
        // second loop.
        foreach (string v in versions)
        {
            if (!Manager<OctSaveManager>.Instance.systemVersions.Contains(v))
            {
                return false;
            }
        }
        foreach (string v in Manager<OctSaveManager>.Instance.systemVersions)
        {
            if (!versions.Contains<string>(v))
            {
                return false;
            }
        }
        if (ReadByteCode() != OctSaveSerializer.ByteCode.ObjectsOffset) return false;
        return true;
    }

    /// <summary>
    /// Throws OctSaveException on any unexpected header code and, unless mismatches are ignored, on
    /// a version set that differs from systemVersions. On success the stream is left at the first
    /// creation record.
    /// </summary>
    public override void Open(Stream stream)
    {
        base.Open(stream);
        reader = new BinaryReader(stream);

        //Versions
        if (ReadByteCode() != OctSaveSerializer.ByteCode.Versions) throw new OctSaveException("Unexpected ByteCode");
        if (ReadByteCode() != OctSaveSerializer.ByteCode.BeginArray) throw new OctSaveException("Unexpected ByteCode");
        string[] versions = SerializeArray() as string[];
        // When IgnoreVersionMismatch is set, the versions are read to keep the stream aligned but
        // are neither recorded in dataVersions nor compared.
        if (!OctSaveManager.IgnoreVersionMismatch)
        {
            // dataVersions is appended to, not replaced, so the comparison below covers every
            // entry already in that list as well as the ones just read.
            Manager<OctSaveManager>.Instance.dataVersions.AddRange(versions);
            foreach (string v in Manager<OctSaveManager>.Instance.dataVersions)
            {
                if (!Manager<OctSaveManager>.Instance.systemVersions.Contains(v))
                {
                    throw new OctSaveException("Incompatible savegame version!");
                }
            }
            foreach (string v in Manager<OctSaveManager>.Instance.systemVersions)
            {
                if (!Manager<OctSaveManager>.Instance.dataVersions.Contains(v))
                {
                    throw new OctSaveException("Incompatible savegame version!");
                }
            }
        }

        //Objects Offset
        if (ReadByteCode() != OctSaveSerializer.ByteCode.ObjectsOffset) throw new OctSaveException("Unexpected ByteCode");
        // Absolute position of the creation records, measured from the start of the stream.
        long offset = reader.ReadInt64();
        // The member records follow the header directly, so this position is kept before the
        // reader seeks away.
        serializeOffset = reader.BaseStream.Position;

        //Seek to data
        reader.BaseStream.Seek(offset, SeekOrigin.Begin);
    }

    /// <summary>
    /// Closing the BinaryReader also closes the underlying stream passed to Open, and nulling the
    /// field makes a second Close harmless.
    /// </summary>
    public override void Close()
    {
        base.Close();
        if (reader != null)
        {
            reader.Close();
            reader = null;
        }                
    }

    /// <summary>
    /// Needs a stream that reports Length; both batch loops use this to stop at the end of the
    /// data.
    /// </summary>
    public bool EOF()
    {
        return reader.BaseStream.Position == reader.BaseStream.Length;
    }

    /// <summary>
    /// Processes at most limit + 1 records per call: with limit 2, the counter goes 1, 0, then -1
    /// after the third object, and the method returns false. The stream stays just after that
    /// record, so a later call continues from there. It returns true only once the creation records
    /// run out, after it has seeked to the member data.
    /// </summary>
    public bool CreateObjects(int limit)
    {
        // The code that ends the loop is consumed by ReadByteCode, but the seek below makes that
        // harmless.
        while (!EOF() && ReadByteCode() == OctSaveSerializer.ByteCode.BeginCreateObj)
        {
            CreateObject();

            if (--limit < 0)
            {
                return false;
            }
        }
        // Moves the stream to the member records so that SerializeObjects can start there.
        reader.BaseStream.Seek(serializeOffset, SeekOrigin.Begin);
        return true;
    }

    /// <summary>
    /// Unlike CreateObjects, it stops after exactly limit objects: with limit 2 it returns false
    /// after the second one. The non-BeginObj code that ends the loop is consumed.
    /// </summary>
    public bool SerializeObjects(int limit)
    {
        while (!EOF() && ReadByteCode() == OctSaveSerializer.ByteCode.BeginObj)
        {
            SerializeObject();
            if (--limit <= 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Called after a BeginCreateObj tag has been read, either from the batch loop or for an array
    /// element. It reads the type and id, creates or looks up an instance without setting any
    /// members, and stores it at objects[id] so that later references by id resolve to it.
    /// </summary>
    object CreateObject(bool readByteCode = true)
    {
        Type type = ReadType() as Type;
        int id = reader.ReadInt32();

        // Pads the table with nulls so that the id is a valid index. For example, with Count 3 and
        // id 5, slots 3, 4 and 5 are added, making Count 6.
        while (objects.Count <= id)
        {
            objects.Add(null);
        }

        OctSaveTypeInfo octSaveTypeInfo = null;
        object obj = null;
        // If the type name did not resolve, nothing is allocated, the slot stays null, and the
        // record must end right away with EndCreateObj.
        if (type != null)
        {
            octSaveTypeInfo = Manager<OctSaveManager>.Instance.GetTypeInfo(type);
            // Delegates are rebuilt in this pass from a tagged sub-record: "Targets" for a
            // combined list, "Invalid" for none, "Type" for a static method, and "Target" for an
            // instance method.
            if (octSaveTypeInfo.saveType == OctSaveType.Delegate)
            {
                string member = ReadMember();
                // Delegate.Combine on the read array yields a single multicast delegate.
                if (member == "Targets")
                {
                    obj = Delegate.Combine(ReadArray() as Delegate[]);
                    objects[id] = obj;
                }
                else if (member == "Invalid")
                {
                    //Delegate null
                }
                else if(member == "Type")
                {
                    // The static form stores the declaring type and the method name. Binding
                    // failures are logged and leave the slot null instead of aborting the load.
                    Type tType = ReadType() as Type;
                    if (tType == null) throw new OctSaveException("Delegate Missing Type");
                    if (ReadMember() != "Method") throw new OctSaveException("Delegate Missing Method");
                    if (ReadByteCode() != OctSaveSerializer.ByteCode.String) throw new OctSaveException("Unexpected Bytecode");
                    string name = (string)SerializeString();
                    try
                    {
                        // DeclaredOnly means only methods declared on that exact type are found,
                        // not inherited ones.
                        MethodInfo method = tType.GetMethod(name, BindingFlags.DeclaredOnly
                            | BindingFlags.Static
                            | BindingFlags.Public
                            | BindingFlags.NonPublic);
                        obj = Delegate.CreateDelegate(type, method);
                        objects[id] = obj;
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                else if(member == "Target")
                {
                    // The target must be an object whose id is already in the table, or a global
                    // looked up by name. Either way, it has to exist at this point in the creation
                    // pass.
                    object target = null;
                    OctSaveSerializer.ByteCode code = ReadByteCode();
                    if (code == OctSaveSerializer.ByteCode.ObjRef)
                    {
                        target = SerializeObjectReference();                        
                    }
                    else if (code == OctSaveSerializer.ByteCode.OctDatGlobal)
                    {
                        target = SerializeOctDatGlobal();
                    }
                    else
                    {
                        throw new OctSaveException("Unexpected ByteCode");
                    }
                    if (ReadMember() != "Method") throw new OctSaveException("Delegate Missing Method");
                    if (ReadByteCode() != OctSaveSerializer.ByteCode.String) throw new OctSaveException("Unexpected Bytecode");
                    string name = (string)SerializeString();
                    // An unresolved target skips the delegate. The closing code is consumed here
                    // because this path returns before the common EndCreateObj check below.
                    if(target == null)
                    {
                        if (ReadByteCode() != OctSaveSerializer.ByteCode.EndCreateObj) throw new OctSaveException("Unexpected ByteCode");
                        return null; // Method exists but target not loaded
                    }
                    try
                    {                        
                        // This overload binds an instance method by name on the target, and any
                        // failure is logged.
                        obj = Delegate.CreateDelegate(type, target, name);
                        objects[id] = obj;
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            else if (octSaveTypeInfo.saveType == OctSaveType.List)
            {
                // Collections are created empty with their parameterless constructor;
                // SerializeObject adds the items in the second pass.
                obj = Activator.CreateInstance(type);
                objects[id] = obj;
                if (obj == null) throw new OctSaveException("Failed to allocate List");
            }
            else if (octSaveTypeInfo.saveType == OctSaveType.Set)
            {
                obj = Activator.CreateInstance(type);
                objects[id] = obj;
                if (obj == null) throw new OctSaveException("Failed to allocate Set");
            }
            else if (octSaveTypeInfo.saveType == OctSaveType.Dictionary)
            {
                obj = Activator.CreateInstance(type);
                objects[id] = obj;
                if (obj == null) throw new OctSaveException("Failed to allocate Dictionary");
            }
            else if (typeof(BaseManager).IsAssignableFrom(type))
            {
                // Managers are not constructed: the existing instance of exactly this type is
                // taken from ManagerBehavior's list, and a missing one is fatal.
                BaseManager manager = null;
                foreach (BaseManager bm in ManagerBehavior.Instance.managers)
                {
                    if (bm.GetType() == type)
                    {
                        manager = bm;
                        break;
                    }
                }
                if (manager == null) throw new OctSaveException("Missing Base Manager");
                obj = manager;
                objects[id] = obj;
            }
            else if (octSaveTypeInfo.constructor != null)
            {
                // Type-specific constructors receive the shared octSaveInitializerParams array as
                // their arguments.
                obj = octSaveTypeInfo.constructor.Invoke(Manager<OctSaveManager>.Instance.octSaveInitializerParams);
                objects[id] = obj;
            }
            else
            {
                // Last resort is the parameterless constructor from OctTypeManager. If there is
                // none, the slot stays null and the object's member record will later be read and
                // discarded.
                OctTypeInfo octTypeInfo = Manager<OctTypeManager>.Instance.GetInfo(type);
                if (octTypeInfo.emptyConstructor != null)
                {
                    Debug.LogWarning("Falling back to default constructor:" + type);
                    obj = octTypeInfo.emptyConstructor.Invoke(null);
                    objects[id] = obj;
                }
                else
                {
                    Debug.LogWarning("Failed to construct:" + type);
                    objects[id] = null;
                }
            }
        }
        
        // Every creation record ends with EndCreateObj, including those with an unresolved type
        // and those whose delegate binding failed.
        if (ReadByteCode() != OctSaveSerializer.ByteCode.EndCreateObj) throw new OctSaveException("Unexpected ByteCode");
        return obj;
    }

    /// <summary>
    /// Called after a BeginObj tag has been read. It fills the instance made in the creation pass
    /// for the same id, so the id must already be inside the table. The stored type record is read
    /// only to advance the stream, and the instance's runtime type is used instead.
    /// </summary>
    object SerializeObject(bool readByteCode = true)
    {        
        Type type = ReadType() as Type;
        object obj = null;

        int id = reader.ReadInt32();
        obj = objects[id];

        if (obj == null)
        {
            // With no instance, the members are still parsed so that the stream stays aligned, and
            // their values are dropped.
            SerializeMembers(null);
        }
        else
        {            
            type = obj.GetType();
            OctSaveTypeInfo octSaveTypeInfo = Manager<OctSaveManager>.Instance.GetTypeInfo(type);
            if (octSaveTypeInfo.saveType == OctSaveType.Delegate)
            {
                throw new OctSaveException("Delegate in serialization pass");
            }
            else if(octSaveTypeInfo.saveType == OctSaveType.List)
            {
                // Lists carry an "Items" array. Passing the declared element type as the expected
                // type lets SerializeArray convert remapped element types before AddRange is
                // invoked through reflection.
                IList list = obj as IList;                
                if (ReadMember() != "Items") throw new OctSaveException("List Missing Items");
                System.Array array = ReadArray(type.GenericTypeArguments[0]) as System.Array;
                if (array != null)
                {
                    type.GetMethod("AddRange").Invoke(obj, new object[] { array });
                }
                // Consumes the code after the items, which the check at the end requires to be
                // EndObj.
                ReadByteCode();
            }
            else if (octSaveTypeInfo.saveType == OctSaveType.Set)
            {
                if (ReadMember() != "Items") throw new OctSaveException("Set Missing Items");
                System.Array array = ReadArray(type.GenericTypeArguments[0]) as System.Array;
                if (array != null)
                {
					type.GetMethod ("UnionWith").Invoke (obj, new object[] { array });
                }
                ReadByteCode();
            }
            else if (octSaveTypeInfo.saveType == OctSaveType.Dictionary)
            {
                if (ReadMember() != "Keys") throw new OctSaveException("Set Missing Items");
                System.Array keys = ReadArray(type.GenericTypeArguments[0]) as System.Array;
                if (ReadMember() != "Values") throw new OctSaveException("Set Missing Items");
                System.Array values = ReadArray(type.GenericTypeArguments[1]) as System.Array;
                IDictionary dict = (IDictionary)obj;
                if (keys != null && values != null)
                {
                    // Keys and values are paired by index. A null key is skipped, because adding a
                    // null key through IDictionary throws.
                    for (int i = 0; i < keys.Length; ++i)
                    {
                        if (keys.GetValue(i) != null)
                        {
                            dict.Add(keys.GetValue(i), values.GetValue(i));
                        }                   
                    }                    
                }
                ReadByteCode();
            }
            else
            {
                SerializeMembers(obj);
            }

            // Objects flagged for loaded or post-load calls are only queued here, so any work they
            // do runs after reading, when the caller processes those lists.
            if (octSaveTypeInfo.loadedCall)
            {
                IOctSaveLoaded a = (IOctSaveLoaded)obj;
                loadeds.Add(a);
            }
            if (octSaveTypeInfo.postLoadCall)
            {
                IOctSavePostLoad a = (IOctSavePostLoad)obj;
                postLoads.Add(a);
            }
        }
        // For plain objects this is the code that ended SerializeMembers. For collections it is
        // the code read just above, and for a null slot it is the one that ended the discarded
        // member list.
        if (lastByteCode != OctSaveSerializer.ByteCode.EndObj)
        {
            throw new OctSaveException("Unexpected ByteCode");
        }
        return obj;
    }    
    
    /// <summary>
    /// Read* methods check the leading tag and then delegate to the matching Serialize* method,
    /// which assumes the tag has already been consumed.
    /// </summary>
    public object ReadStruct(Type type)
    {
        if (ReadByteCode() != OctSaveSerializer.ByteCode.BeginStruct) throw new OctSaveException("Unexpected ByteCode");
        return SerializeStruct(type);
    }

    /// <summary>
    /// Creates a boxed instance without running any constructor and sets its fields through
    /// SerializeMembers, so the filled box is what gets returned. A null type still consumes the
    /// members and returns null.
    /// </summary>
    public object SerializeStruct(Type type)
    {
        OctSaveTypeInfo octSaveTypeInfo = Manager<OctSaveManager>.Instance.GetTypeInfo(type);
        object obj = null;
        if (type != null)
        {
            obj = FormatterServices.GetUninitializedObject(type);
            if (obj == null) throw new OctSaveException("Bad Type");
        }
        SerializeMembers(obj);
        if (lastByteCode != OctSaveSerializer.ByteCode.EndStruct) throw new OctSaveException("Unexpected ByteCode");
        return obj;
    }

    /// <summary>
    /// Reads Member records until another code appears; that code is left in lastByteCode for the
    /// caller to check. Every value is read whether or not the field is known, so renamed or
    /// removed fields are skipped without misaligning the stream.
    /// </summary>
    public void SerializeMembers(object obj)
    {
        OctSaveTypeInfo octSaveTypeInfo = obj != null ? Manager<OctSaveManager>.Instance.GetTypeInfo(obj.GetType()) : null;
        while (ReadByteCode() == OctSaveSerializer.ByteCode.Member)
        {
            string key = SerializeMember();
            if (key == null) throw new OctSaveException("Invalid Member Name");
            OctSaveFieldInfo octSaveMemberInfo = null;
            FieldInfo member = null;
            if (octSaveTypeInfo != null)
            {
                // Only names present in fieldsToLoad are assigned; any other name is read and
                // discarded.
                octSaveTypeInfo.fieldsToLoad.TryGetValue(key, out octSaveMemberInfo);
                if (octSaveMemberInfo != null)
                {
                    member = octSaveMemberInfo.field;
                }
            }

            object value = null;
            switch (ReadByteCode())
            {
                case OctSaveSerializer.ByteCode.Enum:
                    // Enum and struct payloads need the declared field type. When the field is
                    // unknown, the payload is still consumed and the value becomes null.
                    value = SerializeEnum(member != null ? member.FieldType : null);
                    break;
                case OctSaveSerializer.ByteCode.String:
                    value = SerializeString();
                    break;
                case OctSaveSerializer.ByteCode.Int:
                    value = SerializeInt();
                    break;
                case OctSaveSerializer.ByteCode.Float:
                    value = SerializeFloat();
                    break;
                case OctSaveSerializer.ByteCode.Double:
                    value = SerializeDouble();
                    break;
                case OctSaveSerializer.ByteCode.Bool:
                    value = SerializeBool();
                    break;
                case OctSaveSerializer.ByteCode.Byte:
                    value = SerializeByte();
                    break;
                case OctSaveSerializer.ByteCode.TilePos:
                    value = SerializeTilePos();
                    break;
                case OctSaveSerializer.ByteCode.QtrTilePos:
                    value = SerializeQtrTilePos();
                    break;
                case OctSaveSerializer.ByteCode.Rotator:
                    value = SerializeRotator();
                    break;
                case OctSaveSerializer.ByteCode.Vector3:
                    value = SerializeVector3();
                    break;
                case OctSaveSerializer.ByteCode.Color:
                    value = SerializeColor();
                    break;
                case OctSaveSerializer.ByteCode.TimeStamp:
                    value = SerializeTimeStamp();
                    break;
                case OctSaveSerializer.ByteCode.ObjRef:
                    value = SerializeObjectReference();
                    break;
                case OctSaveSerializer.ByteCode.Type:
                    value = SerializeType();
                    break;
                case OctSaveSerializer.ByteCode.Null:
                    value = SerializeNull();
                    break;
                case OctSaveSerializer.ByteCode.OctDatGlobal:
                    value = SerializeOctDatGlobal();
                    break;
                case OctSaveSerializer.ByteCode.DataRef:
                    value = SerializeDataReference();
                    break;
                case OctSaveSerializer.ByteCode.BeginArray:
                    value = SerializeArray();
                    break;
                case OctSaveSerializer.ByteCode.BeginStruct:
                    value = SerializeStruct(member != null ? member.FieldType : null);
                    break;
                case OctSaveSerializer.ByteCode.BeginObj:
                    // A nested full object record is read inline, recursing through
                    // SerializeObject.
                    value = SerializeObject();
                    break;
                default:
                    throw new OctSaveException("Unexpected ByteCode");
            }

            if (octSaveMemberInfo != null)
            {
                //Remap Types
                if (value != null)
                {
                    Type type = value.GetType();
                    // A type mismatch triggers conversion only when RemapType returns true for the
                    // relevant type pair; otherwise the value is passed to the setter unchanged.
                    if (octSaveMemberInfo.typeInfo.type != type)
                    {
                        if (octSaveMemberInfo.typeInfo.saveType == OctSaveType.List)
                        {
                            //Convert List Type
                            if (Manager<OctSaveManager>.Instance.RemapType(type.GenericTypeArguments[0], octSaveMemberInfo.typeInfo.type.GenericTypeArguments[0]))
                            {                                
                                // The collection is swapped for a new, empty one of the declared
                                // type in the same table slot, so a later BeginObj record for that
                                // id fills the new instance.
                                int idx = objects.IndexOf(value);
                                value = Activator.CreateInstance(octSaveMemberInfo.typeInfo.type);
                                objects[idx] = value;
                            }                            
                        }
                        else if (octSaveMemberInfo.typeInfo.saveType == OctSaveType.Set)
                        {
                            //Convert Set Type
                            if (Manager<OctSaveManager>.Instance.RemapType(type.GenericTypeArguments[0], octSaveMemberInfo.typeInfo.type.GenericTypeArguments[0]))
                            {
                                int idx = objects.IndexOf(value);
                                value = Activator.CreateInstance(octSaveMemberInfo.typeInfo.type);
                                objects[idx] = value;
                            }
                        }
                        else if (octSaveMemberInfo.typeInfo.saveType == OctSaveType.Dictionary)
                        {
                            //Convert Dictionary types
                            if (Manager<OctSaveManager>.Instance.RemapType(type.GenericTypeArguments[0],
                                octSaveMemberInfo.typeInfo.type.GenericTypeArguments[0]) ||
                                Manager<OctSaveManager>.Instance.RemapType(type.GenericTypeArguments[1],
                                octSaveMemberInfo.typeInfo.type.GenericTypeArguments[1]))
                            {
                                int idx = objects.IndexOf(value);
                                value = Activator.CreateInstance(octSaveMemberInfo.typeInfo.type);
                                objects[idx] = value;
                            }
                        }
						else if (Manager<OctSaveManager>.Instance.RemapType(type, octSaveMemberInfo.typeInfo.type ))
                        {                            
                            // Non-collection values are converted by the declared type's
                            // constructor that takes the old value as its argument.
                            value = Activator.CreateInstance(octSaveMemberInfo.typeInfo.type, value);
                        }
                    }
                }
                // Skipped when obj is null, because octSaveMemberInfo is then always null.
                octSaveMemberInfo.setter(obj, value);
            }
        }
    }
    /// <summary>
    /// Member names are length-prefixed strings in BinaryReader's string format.
    /// </summary>
    public string ReadMember()
    {
        if (ReadByteCode() != OctSaveSerializer.ByteCode.Member) throw new OctSaveException("Unexpected ByteCode");
        return SerializeMember();
    }
    public string SerializeMember()
    {
        return reader.ReadString();
    }
    public object ReadEnum(Type type)
    {
        if (ReadByteCode() != OctSaveSerializer.ByteCode.Enum) throw new OctSaveException("Unexpected ByteCode");
        return SerializeEnum(type);
    }
    /// <summary>
    /// Reads the enum by its stored name, so name-based values survive renumbering. The name is
    /// always read, keeping the stream aligned even when the type is unknown. A name that fails
    /// Enum.Parse is logged and yields null.
    /// </summary>
    public object SerializeEnum(Type type)
    {
        string s = reader.ReadString();
        object o;
        if (type != null)
        {
            try
            {
                o = Enum.Parse(type, s);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                o = null;
            }
        }
        else
        {
            return null;
        }
        return o;
    }

    /// <summary>
    /// The primitive readers follow BinaryReader's little-endian layout and return boxed values so
    /// that callers can treat every payload as an object.
    /// </summary>
    protected object SerializeInt()
    {
        return reader.ReadInt32();
    }

    protected object SerializeFloat()
    {
        return reader.ReadSingle();
    }

    protected object SerializeBool()
    {
        return reader.ReadBoolean();
    }

    protected object SerializeDouble()
    {
        return reader.ReadDouble();
    }

    protected object SerializeByte()
    {
        return reader.ReadByte();
    }

    protected object SerializeString()
    {
        return reader.ReadString();
    }
    
    /// <summary>
    /// Components are stored in z, x, y order, the same order the TilePos constructor receives them
    /// in; QtrTilePos below uses the same layout.
    /// </summary>
    protected object SerializeTilePos()
    {
        int z = reader.ReadInt32();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        return new TilePos(z, x, y);
    }

    protected object SerializeQtrTilePos()
    {
        int z = reader.ReadInt32();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        return new QtrTilePos(z, x, y);
    }

    /// <summary>
    /// The second float read is passed as the first constructor argument and the first float as the
    /// second, while z stays third.
    /// </summary>
    protected object SerializeRotator()
    {
        float x = reader.ReadSingle();
        float y = reader.ReadSingle();
        float z = reader.ReadSingle();
        return new Rotator(y, x, z);
    }

    protected object SerializeVector3()
    {
        float x = reader.ReadSingle();
        float y = reader.ReadSingle();
        float z = reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    protected object SerializeColor()
    {
        float r = reader.ReadSingle();
        float g = reader.ReadSingle();
        float b = reader.ReadSingle();
        float a = reader.ReadSingle();
        return new Color(r, g, b, a);
    }

    /// <summary>
    /// A time stamp is stored as a single double and wrapped in a TimeStamp.
    /// </summary>
    protected object SerializeTimeStamp()
    {
        return new TimeStamp(reader.ReadDouble());
    }

    public object ReadObjectReference()
    {
        if (ReadByteCode() != OctSaveSerializer.ByteCode.ObjRef) throw new OctSaveException("Unexpected ByteCode");
        return SerializeObjectReference();
    }

    /// <summary>
    /// An id at or beyond the end of the table gives null without any log, while an id that hits an
    /// empty slot logs a warning and also gives null.
    /// </summary>
    public object SerializeObjectReference()
    {
        int id = reader.ReadInt32();
        object obj = null;
        if (id < objects.Count)
        {
            obj = objects[id];
            if (obj == null)
            {
                Debug.LogWarning(new Exception("Missing object:" + id));
            }
        }
        return obj;
    }

    public object SerializeNull()
    {
        return null;
    }

    public object ReadType()
    {
        if (ReadByteCode() != OctSaveSerializer.ByteCode.Type) throw new OctSaveException("Unexpected ByteCode");
        return SerializeType();
    }

    /// <summary>
    /// The resolution failure thrown by Type.GetType is logged and becomes null, so callers treat
    /// null as an unresolvable type.
    /// </summary>
    public object SerializeType()
    {
        try
        {
            return Type.GetType(reader.ReadString(), true);
        }catch(Exception e)
        {
            Debug.LogException(e);
            return null;
        }
    }

    /// <summary>
    /// Globals are stored by name and rebuilt through OctDatManager. An unknown name logs a warning
    /// and yields null.
    /// </summary>
    public OctDatGlobal SerializeOctDatGlobal()
    {
        string name = reader.ReadString();
        OctDatObject oct = Manager<OctDatManager>.Instance.GetOctDatObject(name);
        if (oct != null)
        {
            return oct.Instance();
        }
        Debug.LogWarning("Error Loading OctDatGlobal: " + name);
        return null;
    }

    /// <summary>
    /// Reads a type record and a string id, then calls the lookup function registered for that
    /// type. A type without an entry in dataRefLookups makes the dictionary indexer throw.
    /// </summary>
    public object SerializeDataReference()
    {
        Type t = (Type)ReadType();
        string id = reader.ReadString();
        return Manager<OctSaveManager>.Instance.dataRefLookups[t](id);
    }

    public object ReadArray(Type expectedType = null)
    {
        if (ReadByteCode() != OctSaveSerializer.ByteCode.BeginArray) throw new OctSaveException("Unexpected ByteCode");
        return SerializeArray(expectedType);
    }

    /// <summary>
    /// Called after a BeginArray tag has been read. The element type, count and elements are read,
    /// the EndArray tag is checked, and the array is optionally converted to expectedType.
    /// </summary>
    public object SerializeArray(Type expectedType = null)
    {
        // Consumes the code that precedes the element type name, without checking it.
        ReadByteCode();
        Type valType = SerializeType() as Type;
        OctSaveTypeInfo typeInfo = Manager<OctSaveManager>.Instance.GetTypeInfo(valType);
        // Elements follow the element count; for arrays of byte, int, float, double and bool they
        // are written raw, with no tag per element.
        int length = reader.ReadInt32();
        Array array = null;
        
        if (valType != null)
        {
            array = Array.CreateInstance(valType, length);
        }

        //byte[] are special- fast read & cast
        if (typeInfo.saveType == OctSaveType.Byte)
        {
            // Byte arrays are read in one block, replacing the array created above.
            array = reader.ReadBytes(length);
        }
        //Optimization for primitive collections bypassing reading bytecode
        else if (typeInfo.saveType == OctSaveType.Int)
        {
            // These fixed-size primitives are read in sequence straight into the typed array.
            int[] a = array as int[];
            for (int i = 0; i < a.Length; ++i) a[i] = reader.ReadInt32();
        }
        else if (typeInfo.saveType == OctSaveType.Float)
        {
            float[] a = array as float[];
            for (int i = 0; i < a.Length; ++i) a[i] = reader.ReadSingle();
        }
        else if (typeInfo.saveType == OctSaveType.Double)
        {
            double[] a = array as double[];
            for (int i = 0; i < a.Length; ++i) a[i] = reader.ReadDouble();
        }
        else if (typeInfo.saveType == OctSaveType.Bool)
        {
            bool[] a = array as bool[];
            for (int i = 0; i < a.Length; ++i) a[i] = reader.ReadBoolean();
        }
        else if (typeInfo.saveType == OctSaveType.Enum)
        {
            // Each enum or struct element still carries its own leading tag, which ReadEnum and
            // ReadStruct check.
            for (int i = 0; i < array.Length; ++i)
            {
                array.SetValue(ReadEnum(valType), i);
            }
        }
        else if (typeInfo.saveType == OctSaveType.Struct)
        {
            for (int i = 0; i < array.Length; ++i)
            {
                array.SetValue(ReadStruct(valType), i);
            }
        }
        else if(valType != null)
        {
            // Any other element type gives tagged elements, each one dispatched by its own code.
            for (int i = 0; i < array.Length; ++i)
            {
                Type t = valType;                
                OctSaveSerializer.ByteCode vc = ReadByteCode();
                switch (vc)
                {
                    case OctSaveSerializer.ByteCode.Float:
                        array.SetValue(SerializeFloat(), i);
                        break;
                    case OctSaveSerializer.ByteCode.Double:
                        array.SetValue(SerializeDouble(), i);
                        break;
                    case OctSaveSerializer.ByteCode.Int:
                        array.SetValue(SerializeInt(), i);
                        break;
                    case OctSaveSerializer.ByteCode.Bool:
                        array.SetValue(SerializeBool(), i);
                        break;
                    case OctSaveSerializer.ByteCode.Byte:
                        array.SetValue(SerializeByte(), i);
                        break;
                    case OctSaveSerializer.ByteCode.String:
                        array.SetValue(SerializeString(), i);
                        break;
                    case OctSaveSerializer.ByteCode.TilePos:
                        array.SetValue(SerializeTilePos(), i);
                        break;
                    case OctSaveSerializer.ByteCode.QtrTilePos:
                        array.SetValue(SerializeQtrTilePos(), i);
                        break;
                    case OctSaveSerializer.ByteCode.Rotator:
                        array.SetValue(SerializeRotator(), i);
                        break;
                    case OctSaveSerializer.ByteCode.Vector3:
                        array.SetValue(SerializeVector3(), i);
                        break;
                    case OctSaveSerializer.ByteCode.Color:
                        array.SetValue(SerializeColor(), i);
                        break;
                    case OctSaveSerializer.ByteCode.TimeStamp:
                        array.SetValue(SerializeTimeStamp(), i);
                        break;
                    case OctSaveSerializer.ByteCode.BeginCreateObj:
                        array.SetValue(CreateObject(), i);
                        break;
                    case OctSaveSerializer.ByteCode.BeginObj:
                        array.SetValue(SerializeObject(), i);
                        break;
                    case OctSaveSerializer.ByteCode.BeginStruct:
                        // In an object[] array, struct and enum elements are followed by their own
                        // type record, because the element type gives no concrete type.
                        if (valType == typeof(System.Object))
                        {
                            t = ReadType() as Type;
                        }
                        array.SetValue(SerializeStruct(t), i);
                        break;
                    case OctSaveSerializer.ByteCode.Enum:
                        if (valType == typeof(System.Object))
                        {
                            t = ReadType() as Type;
                        }
                        array.SetValue(SerializeEnum(t), i);
                        break;
                    case OctSaveSerializer.ByteCode.BeginArray:
                        array.SetValue(SerializeArray(), i);
                        break;
                    case OctSaveSerializer.ByteCode.Null:
                        array.SetValue(SerializeNull(), i);
                        break;
                    case OctSaveSerializer.ByteCode.ObjRef:
                        array.SetValue(SerializeObjectReference(), i);
                        break;
                    case OctSaveSerializer.ByteCode.OctDatGlobal:
                        array.SetValue((object)SerializeOctDatGlobal(), i);
                        break;
                    case OctSaveSerializer.ByteCode.DataRef:
                        array.SetValue(SerializeDataReference(), i);
                        break;
                    default:
                        throw new OctSaveException("Unexpected ByteCode");
                }
                
            }
        }
        else
        {
            // When the element type did not resolve, each element is still parsed so the stream
            // stays aligned, and the result is a null array.
            for (int i = 0; i < length; ++i)
            {
                OctSaveSerializer.ByteCode vc = ReadByteCode();
                switch (vc)
                {
                    case OctSaveSerializer.ByteCode.Int:
                        SerializeInt();
                        break;
                    case OctSaveSerializer.ByteCode.Float:
                        SerializeFloat();
                        break;
                    case OctSaveSerializer.ByteCode.Bool:
                        SerializeBool();
                        break;
                    case OctSaveSerializer.ByteCode.Byte:
                        SerializeByte();
                        break;
                    case OctSaveSerializer.ByteCode.Double:
                        SerializeDouble();
                        break;
                    case OctSaveSerializer.ByteCode.String:
                        SerializeString();
                        break;
                    case OctSaveSerializer.ByteCode.TilePos:
                        SerializeTilePos();
                        break;
                    case OctSaveSerializer.ByteCode.QtrTilePos:
                        SerializeQtrTilePos();
                        break;
                    case OctSaveSerializer.ByteCode.Rotator:
                        SerializeRotator();
                        break;
                    case OctSaveSerializer.ByteCode.Vector3:
                        SerializeVector3();
                        break;
                    case OctSaveSerializer.ByteCode.Color:
                        SerializeColor();
                        break;
                    case OctSaveSerializer.ByteCode.TimeStamp:
                        SerializeTimeStamp();
                        break;
                    case OctSaveSerializer.ByteCode.BeginStruct:
                        SerializeStruct(null);
                        break;
                    case OctSaveSerializer.ByteCode.BeginObj:
                        SerializeObject();
                        break;
                    case OctSaveSerializer.ByteCode.BeginArray:
                        SerializeArray();
                        break;
                    case OctSaveSerializer.ByteCode.Null:
                        SerializeNull();
                        break;
                    case OctSaveSerializer.ByteCode.ObjRef:
                        SerializeObjectReference();
                        break;
                    case OctSaveSerializer.ByteCode.DataRef:
                        SerializeDataReference();
                        break;
                    default:
                        throw new OctSaveException("Unexpected ByteCode");
                }
            }            
        }

        // The terminator is read before any conversion, so it is consumed even when remapping
        // follows.
        if (ReadByteCode() != OctSaveSerializer.ByteCode.EndArray) throw new OctSaveException("Unexpected ByteCode");
        
        // When the stored element type differs from the expected one and RemapType returns true,
        // each element is passed to a constructor of the expected type. For example, three stored
        // elements become three new objects in a new array of expectedType.
        if(expectedType != null)
        {
            if (valType != expectedType)
            {
                if (Manager<OctSaveManager>.Instance.RemapType(valType, expectedType))
                {
                    Array old = array;
                    array = Array.CreateInstance(expectedType, length);
                    for (int i = 0; i < length; ++i)
                    {
                        array.SetValue(Activator.CreateInstance(expectedType, old.GetValue(i)), i);
                    }
                }
            }
        }
        return array;
    }
}
