/*
 * Turns parsed data objects into runtime values: Unity materials, prefabs with their modifiers,
 * audio clips, components, plain objects and shared OctDatGlobal instances. GetValue picks a path
 * from the type string. For ordinary types it resolves the type through FileManager and calls
 * Apply. Apply first applies the parent objects listed in inherits, then sets each property
 * through OctTypeManager member info. It does this by calling the property value's own GetValue
 * with the member's type and current value, so nested data is converted recursively. Instance
 * keeps one OctDatGlobal per data object, so repeated lookups of a global share it.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Globalization;
using UnityEngine;

using Debug = UnityEngine.Debug;

/// <summary>
/// One parsed object: its id, type name, parent ids and ordered properties. The IOctSaveAsDataRef
/// members let it be saved as a reference keyed by id.
/// </summary>
public class OctDatObject : OctDatContainer, IOctSaveAsDataRef {
  public string id;
  public bool isAbstract;
  /// <summary>
  /// Ids resolved through OctDatManager.GetOctDatObject. Apply applies these parents before this
  /// object's own properties, so own values overwrite inherited ones. GetProp does not look at
  /// parents.
  /// </summary>
  public List<string> inherits;
  public string type;
  /// <summary>
  /// Kept in file order. GetProp returns the first entry with a name, while Apply sets every entry
  /// in turn, so for a duplicate name the last one ends up on the member.
  /// </summary>
  public List<OctDatProperty> properties = new List<OctDatProperty>();
  public OctDatProperty currentProperty;
  /// <summary>
  /// Set at the start of the instancing branch of Instance, before any type checks. A failed
  /// attempt is therefore not retried, and later calls return whatever instance holds.
  /// </summary>
  bool createdInstance;


  /// <summary>
  /// Only assigned in the OctDatGlobal branch of Instance; the manager branch applies data to an
  /// existing manager without storing it here.
  /// </summary>
  private OctDatGlobal instance;

  /// Promotes the OctDatObject to a different type if
  /// there is a common base type between this object's type
  /// and the expected type. i.e., if the type was OctDatGlobal
  /// and expected OctBehavior, we would upgrade to OctBehavior
  public bool MaybePromoteType (string to) {
    // Returns true without change when the requested type already accepts this type. It narrows
    // type to `to` only when `to` derives from the current type. It returns false when neither
    // type derives from the other.
    var fromType = Manager<FileManager>.Instance.ResolveType(type);
    var toType = Manager<FileManager>.Instance.ResolveType(to);
    if (toType.IsAssignableFrom(fromType)) {
      return true;
    } else if (fromType.IsAssignableFrom(toType)) {
      type = to;
      return true;
    } else {
      return false;
    }
  }

  /// Checks to see if calling Instance() will allocate memory
  /// for our global
  public bool NeedToInstance () {
    // Abstract objects are only applied through inheritance. Prefab and Material are built afresh
    // by GetValue on each request, so they never hold an instance.
    if (isAbstract) { return false; }
    switch (type) {
      // Actual values
      case "Prefab":
      case "Material":
        return false;
    }
    return !createdInstance;
  }

  /// Obtains an instance of this value if it
  /// is an OctDatGlobal. If an existing global value
  /// the instance will be returned. Otherwise, an instance
  /// will be created and registered.
  public OctDatGlobal Instance () {
    // After the first call this block is skipped, and the stored instance is returned directly.
    if (NeedToInstance()) {
      createdInstance = true;
      // The flag is already set, so an object without a type logs once and then keeps returning
      // null.
      if (type == null) {
        Manager<OctDatManager>.Instance.LogError(context, "Missing type");
        return null;
      }
      var typeObj = Manager<FileManager>.Instance.ResolveType(type);
      if (typeObj == null) {
        Manager<OctDatManager>.Instance.LogError(context, "Failed To Find Type: " + type );
      } else if (typeof(BaseManager).IsAssignableFrom(typeObj)) {
        // Look and see if theres a existing manager
        foreach (var manager in ManagerBehavior.Instance.managers) {
          if (manager.GetType() == typeObj) {
            Apply(manager);
            break;
          }
        }
      } else if (typeof(OctDatGlobal).IsAssignableFrom(typeObj)) {
        // new up the object
        var info = Manager<OctTypeManager>.Instance.GetInfo(typeObj);
        // The constructor from type info is invoked with the shared initializer parameters.
        // octDatObj is linked before Apply, and PostInit runs after Apply, so PostInit sees the
        // data values rather than the constructor defaults.
        instance = info.globalsConstructor.Invoke(Manager<OctDatManager>.Instance.initializerParams) as OctDatGlobal;
        instance.octDatObj = this;
        Apply(instance);
        instance.PostInit();
      } else {
        Manager<OctDatManager>.Instance.LogError(context, "Type needs to be OctGlobal to get id: " + type);
      }
    }
    return instance;
  }

  /// Gets a property from this object
  public OctDatValue GetProp (string name) {
    // Linear scan of this object's own properties only; returns null when the name is absent.
    foreach (var property in properties) {
      if (property.name == name) {
        return property.value;
      }
    }
    return null;
  }

  /// Gets a OctDatString property from this object
  public string GetStringProp (string name) {
    var prop = GetProp(name);
    if (prop is OctDatString) {
      return (prop as OctDatString).value;
    } else {
      return null;
    }
  }

  /// <summary>
  /// Only string values are parsed. InvariantInfo makes "1.5" read as 1.5 under any culture. A
  /// missing, non-string or unparsable value yields 0, which cannot be told apart from a stored
  /// "0".
  /// </summary>
  public float GetFloatProp (string name) {
    var prop = GetProp(name);
    if (prop is OctDatString) {
      float value;
      if (float.TryParse((prop as OctDatString).value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out value)) {
        return value;
      }
    }
    return 0;
  }

  public int GetIntProp (string name) {
    var prop = GetProp(name);
    if (prop is OctDatString) {
      int value;
      // Parsed with default integer style and the current culture. Any failure, including overflow
      // such as "99999999999", yields 0.
      if (int.TryParse((prop as OctDatString).value, out value)) {
        return value;
      }
    }
    return 0;
  }

  /// Instantiates an object with the given type
  public T Create<T>() {
    // Builds a fresh object of this data's type and fills it through Apply. The generic T only
    // checks the type and casts the result.
    var typeObj = Manager<FileManager>.Instance.ResolveType(type);
    if (typeObj == null) {
      Manager<OctDatManager>.Instance.LogError(context, "Failed To Find Type: " + type );
      return default(T);
    }
    // The data's type must be T itself or a subclass of T.
    if (typeObj != typeof(T) && !typeObj.IsSubclassOf(typeof(T))) {
      Manager<OctDatManager>.Instance.LogError(context, "Type mismatch: " + type );
      return default(T);
    }
    object obj = null;
    // Value types are created zeroed without running any constructor. Reference types need the
    // parameterless constructor that OctTypeManager records. For a struct, Apply fills the boxed
    // copy, which the final cast then unboxes.
    if (typeObj.IsValueType) {
      obj = FormatterServices.GetUninitializedObject(typeObj);
    } else {
      var info = Manager<OctTypeManager>.Instance.GetInfo(typeObj);
      obj = info.emptyConstructor.Invoke(null);
    }
    Apply(obj);
    return (T)obj;
  }

  /// Instantiates an object with the given type and attaches it
  /// to the provided GameObject
  public Component CreateComponent (GameObject go) {
    var typeObj = Manager<FileManager>.Instance.ResolveType(type);
    if (typeObj == null) {
      Manager<OctDatManager>.Instance.LogError(context, "Failed To Find Type: " + type);
      return null;
    }
    // Only strict subclasses of Component pass, so Component itself is rejected.
    if (!typeObj.IsSubclassOf(typeof(Component))) {
      Manager<OctDatManager>.Instance.LogError(context, "Type mismatch: " + type );
      return null;
    }
    // The component is attached first, and Apply then writes data into the live component on the
    // GameObject.
    var obj = go.AddComponent(typeObj);
    Apply(obj);
    return obj;
  }

  /// Gets a value based on the this datum. This will attempt
  /// to convert this object to the desired type, only if this
  /// object is a OctDatObject, otherwise it'll throw an exception
  public override object GetValue (Type expectedType, object existing) {
    // This lets them request the raw object rather than a converted one
    if (expectedType == typeof(OctDatObject)) {
      // Returns the raw data object itself, skipping every conversion below.
      return this;
    }

    // Builds an audio clip from the path, threeD, stream, globalCooldown and volume properties.
    if (type == "AudioClipHandle") {
      var path = GetProp("path");
      if (!(path is OctDatString)) {
        Manager<OctDatManager>.Instance.LogError(context, "Missing path :" + id);
        return null;
      }
      var threeD = GetProp("threeD");
      var stream = GetProp("stream");
      var instanceCooldown = GetProp("instanceCooldown");
      var globalCooldown = GetProp("globalCooldown");
      var volume = GetProp("volume");
      // The path is resolved against the context of the path property itself, so relative paths
      // follow the file that declared them.
      string p  = path.context.ResolvePath((path as OctDatString).value);

      // Defaults are threeD true, stream false, cooldown 0 and volume 1. bool.Parse and
      // float.Parse throw on malformed text, unlike GetFloatProp, which falls back to 0.
      bool td = threeD is OctDatString ? bool.Parse((threeD as OctDatString).value) : true;
      bool st = stream is OctDatString ? bool.Parse((stream as OctDatString).value) : false;
      float gl = globalCooldown is OctDatString ? float.Parse((globalCooldown as OctDatString).value, NumberFormatInfo.InvariantInfo) : 0;
      float vol = volume is OctDatString ? float.Parse((volume as OctDatString).value, NumberFormatInfo.InvariantInfo) : 1;
      return Manager<AudioManager>.Instance.LoadClip(p, td, st, gl, vol);

    } else if (type == "Material") {
      // Each request copies BaseMaterial into a new Material, so callers never share one instance.
      // Render queue 2001 and the emission keyword are set before properties, so properties can
      // still change them.
      var m = new Material(ManagerBehavior.Instance.BaseMaterial);

      // Enable instancing by default
      m.enableInstancing = true;
      m.renderQueue = 2001;

      m.EnableKeyword("_EMISSION");

      // Each value type maps to a different setter. A color goes to SetColor; a string is tried as
      // a float first, so "0.5" becomes SetFloat. A string that is not a number is tried as a
      // bool: a property named X with "true" enables keyword "_X". Strings that are neither are
      // ignored.
      foreach (var it in properties) {
        if (it.value is OctDatColor) {
          var vec = it.value as OctDatColor;
          m.SetColor(it.name, vec.value);
        } else if (it.value is OctDatString) {
          var str = it.value as OctDatString;
          float vf;
          bool vb;
          if (float.TryParse(str.value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out vf)) {
            m.SetFloat(it.name, vf);
          } else if (bool.TryParse(str.value, out vb)) {
            if (vb) {
              m.EnableKeyword("_" + it.name);
            } else {
              m.DisableKeyword("_" + it.name);
            }
          }
        } else if (it.value is OctDatVector) {
          var vec = it.value as OctDatVector;
          m.SetVector(it.name, vec.value);
        } else if (it.value is OctDatTexture) {
          var tex = (Texture)(it.value as OctDatTexture).GetValue(typeof(Texture), null);
          m.SetTexture(it.name, tex);
        }
      }
      return m;
    } else if (type == "Prefab") {
      // Load the prefab
      var path = GetProp("path");
      if (!(path is OctDatString)) {
        Manager<OctDatManager>.Instance.LogError(context, "Missing path :" + id);
        return null;
      }
      var p = (path as OctDatString).value;
      var name = GetProp("name");
      var n = name is OctDatString ? (name as OctDatString).value : null;
      var physicsPath = GetProp("physicsPath");
      // A physicsPath forces non-deferred loading, and that physics is appended later. Otherwise
      // the physics flag decides, defaulting to deferred.
      bool deferPhysics = true;
      string pp = null;
      if (physicsPath is OctDatString) {
        deferPhysics = false;
        pp = (physicsPath as OctDatString).value;
      } else {
        var physics = GetProp("physics");
        deferPhysics = physics is OctDatString ? bool.Parse((physics as OctDatString).value) : true;
      }

      // A prefab reference is returned without loading anything, so the modifiers below do not
      // apply to it.
      if (expectedType == typeof(OctDatPrefabReference)) {
        var s = new OctDatPrefabReference(path.context.root, p, name is OctDatString ? ((OctDatString)name).value : null, deferPhysics);
        return s;
      } else {

        // Modifiers
        var rot = GetProp("rotation");
        var trans = GetProp("translation");
        var scale = GetProp("scale");
        var children = GetProp("children");
        var beh = GetProp("behavior");
        var material = GetProp("material");
        var materials = GetProp("materials");
        var sm = GetProp("sharedMaterials");

        // Load it original
        var went = Manager<AssetManager>.Instance.LoadPrefab(path.context.ResolvePath(p), deferPhysics);
        if (went == null) {
          Manager<OctDatManager>.Instance.LogError(context, "Unable to load prefab: " + p);
          return null;
        }

        if (n != null) {
          went.name = n;
        }

        // Handle rotation and translation
        OctDatRotation rotObj = rot as OctDatRotation;
        OctDatVector transObj = trans as OctDatVector;
        float scaleObj = 1.0f;
        OctDatString scaleStr;
        if ((scaleStr = scale as OctDatString) != null) {
          float s;
          if (float.TryParse(scaleStr.value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out s)) {
            scaleObj = s;
          }
        }
        // Modifiers touch only the direct children of the loaded root, never the root itself.
        // Rotation is premultiplied onto each child's rotation but leaves positions alone, so
        // children turn in place rather than orbit. A translation of (0,1,0) raises every child
        // one unit, and a scale of "2" doubles each child's localScale.
        if (rotObj != null || transObj != null || scaleObj != 1.0f) {
          for (int i = 0; i < went.transform.childCount; i++) {
            var child = went.transform.GetChild(i);
            // Rotate before translating
            if (rotObj != null) {
              child.rotation = rotObj.value * child.rotation;
            }
            if (transObj != null) {
              child.position = transObj.value + child.position;
            }
            if (scaleObj != 1.0f) {
              child.localScale = scaleObj * child.localScale;
            }
          }
        }

        // Only Add operations holding objects are used. Each one's path is appended onto the
        // loaded prefab in list order. A missing path stops the whole build and returns null.
        var animationValue = GetProp("animations");
        if (animationValue is OctDatList) {
            var animations = (OctDatList)animationValue;
          foreach (var op in animations.ops) {
            if (op.op == OctDatListOp.Add) {
              if (op.value is OctDatObject) {
                var animation = (OctDatObject)op.value;
                var animPath = animation.GetProp("path");
                if (!(animPath is OctDatString)) {
                  Manager<OctDatManager>.Instance.LogError(context, "Missing path :" + id);
                  return null;
                }
                var aP = animPath.context.ResolvePath((animPath as OctDatString).value);
                Manager<AssetManager>.Instance.AppendPrefab(went, aP);
              }
            }
          }
        }

        // Load any additional physics
        if (pp != null) {
          // Extra physics is appended after the animations and resolved against the physicsPath
          // property's own context.
          Manager<AssetManager>.Instance.AppendPhysics(went, physicsPath.context.ResolvePath(pp));
        }

        // Only Add operations of type ChildPrefab are loaded. The parent is looked up by name
        // inside the root, falling back to the root itself when absent or not found. SetParent
        // keeps the child's world transform.
        if (children is OctDatList) {
          var pos = (OctDatList)children;
          foreach (var op in pos.ops) {
            if (op.op == OctDatListOp.Add) {
              var v = op.value as OctDatObject;
              if (v != null && v.type == "ChildPrefab") {
                var cPath = v.GetProp("path");
                if (!(cPath is OctDatString)) {
                  Manager<OctDatManager>.Instance.LogError(context, "Missing path :" + id);
                  return null;
                }
                var cp = (cPath as OctDatString).value;
                var cName = v.GetProp("name");
                var cn = cName is OctDatString ? (cName as OctDatString).value : null;
                var cPhysics = v.GetProp("physics");
                bool cDefer = cPhysics is OctDatString ? bool.Parse((cPhysics as OctDatString).value) : true;
                var cwent = Manager<AssetManager>.Instance.LoadPrefab(cPath.context.ResolvePath(cp), cDefer);
                if (cwent != null) {
                  if (cn != null) {
                    cwent.name = cn;
                  }
                  var cpa = v.GetProp("parent");
                  var cParentS = cpa is OctDatString ? (cpa as OctDatString).value : null;
                  var cParent = went.transform;
                  if (cParentS != null) {
                    cParent = cParent.FindInChildren(cParentS);
                    if (cParent == null) {
                      cParent = went.transform;
                    }
                  }
                  cwent.transform.SetParent(cParent, true);
                }
              }
            }
          }
        }

        var autoG = GetProp("autoGradient");
        // Defaults to true, and is passed to InstanceMaterials for the behavior added below.
        var autoGradient = autoG is OctDatString ? bool.Parse((autoG as OctDatString).value) : true;

        // If its a string, assume we're adding that behavior
        if (beh != null) {
          var begValue = beh as OctDatString;
          if (begValue != null) {
            var behType = Manager<FileManager>.Instance.ResolveType(begValue.value);
            if (behType != null) {
              var behComp = went.AddComponent(behType) as OctBehavior;
              if (behComp != null) {
                behComp.SetPrefab(behComp);
                behComp.InstanceMaterials(autoGradient);;
              }
            }
          } else {
            var begObject = beh as OctDatObject;
            if (begObject != null) {
              var behComp = begObject.CreateComponent(went) as OctBehavior;
              if (behComp != null) {
                behComp.SetPrefab(behComp);
                behComp.InstanceMaterials(autoGradient);;
              }
            }
          }
        }

        // Walks every shared material of every renderer under the root, so changes hit those
        // Material objects themselves. The single material applies to all of them. The materials
        // list applies its first Modify operation whose name matches. The sharedMaterials list
        // applies the first shared global naming this material. They run in that order, so later
        // settings overwrite earlier ones.
        if (material != null || materials != null || sm != null) {
          foreach (var ren in went.GetComponentsInChildren<Renderer>()) {
            foreach (var matx in ren.sharedMaterials) {
              if (material != null) {
                ApplyMaterialSettings(matx, (OctDatObject)material);
              }
              if (materials != null) {
                foreach (var mat2 in ((OctDatList)materials).ops) {
                  if (mat2.op == OctDatListOp.Modify && mat2.opProp == "name" && matx.name == mat2.opValue) {
                    ApplyMaterialSettings(matx, (OctDatObject)mat2.value);
                    break;
                  }
                }
              }
              if (sm is OctDatList) {
                foreach (var mat3 in ((OctDatList)sm).ops) {
                  var refToMat = mat3.value as OctDatObject;
                  if (refToMat != null) {
                    var mat = refToMat.Instance();
                    if (mat is OctDatSharedMaterial) {
                      var sharedMat = (mat as OctDatSharedMaterial);
                      if (sharedMat.names.Contains(matx.name)) {
                        ApplyMaterialSettings(matx, sharedMat.material as OctDatObject);
                        break;
                      }
                    }
                  }
                }
              }
            }
          }
        }
        // Applies parent material objects first, depth first, so own properties win. It then uses
        // the same value-to-setter mapping as the Material branch.
        void ApplyMaterialSettings(Material mat, OctDatObject matObj) {
          if (matObj.inherits != null) {
            foreach (var inhid in matObj.inherits) {
              var inh = Manager<OctDatManager>.Instance.GetOctDatObject(inhid);
              if (inh != null) {
                ApplyMaterialSettings(mat, inh);
              }
            }
          }
          foreach (var pr in matObj.properties) {
            if (pr.value is OctDatColor) {
              var vec = pr.value as OctDatColor;
              mat.SetColor(pr.name, vec.value);
            } else if (pr.value is OctDatString) {
              var str = pr.value as OctDatString;
              float vf;
              bool vb;
              if (float.TryParse(str.value, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out vf)) {
                mat.SetFloat(pr.name, vf);
              } else if (bool.TryParse(str.value, out vb)) {
                if (vb) {
                  mat.EnableKeyword("_" + pr.name);
                } else {
                  mat.DisableKeyword("_" + pr.name);
                }
              }
            } else if (pr.value is OctDatVector) {
              var vec = pr.value as OctDatVector;
              mat.SetVector(pr.name, vec.value);
            } else if (pr.value is OctDatTexture) {
              var tex = (Texture)(pr.value as OctDatTexture).GetValue(typeof(Texture), null);
              mat.SetTexture(pr.name, tex);
            }
          }
        }

        // For an expected behavior type, only the root GameObject is searched with GetComponent,
        // so a component on a child is not found. Any other expected type gets the GameObject.
        if (typeof(OctBehavior).IsAssignableFrom(expectedType)) {
          // Expected a prefab, but we should give an appropriate behavior
          if (went != null) {
            return went.GetComponent(expectedType);
          } else {
            return null;
          }
        } else {
          // Create the gameObject from the prefab
          return went;
        }

      }
    } else {
      // Remaining types: globals come from Instance and are shared. Any other type fills the
      // existing value when one is given, creating a new object only when none exists.
      var typeObj = Manager<FileManager>.Instance.ResolveType(type);
      if (typeObj == null) {
        Manager<OctDatManager>.Instance.LogError(context, "Failed To Find Type: " + type);
        return null;
      }
      if (typeof(OctDatGlobal).IsAssignableFrom(typeObj)) {
        // Get a global instance
        existing = Instance();
        if (existing == null) {
          Manager<OctDatManager>.Instance.LogError(context, "Failed to register global: " + id);
          return null;
        }
      } else {
        if (existing == null) {
          if (typeObj.IsValueType) {
            existing = FormatterServices.GetUninitializedObject(typeObj);
          } else {
            var info = Manager<OctTypeManager>.Instance.GetInfo(typeObj);
            existing = info.emptyConstructor.Invoke(null);
          }
        }
        Apply(existing);
      }
      return existing;
    }
  }

  /// Apply the generic property information to a particular object
  public void Apply (object obj, List<OctDatObject> inherited = null,
      bool allowAbstract = false) {
    // Abstract objects can only be applied as a parent, which passes allowAbstract true.
    if (isAbstract && !allowAbstract) {
      Manager<OctDatManager>.Instance.LogError(context, "Trying to instantiate abstract OctDatGlobal");
      return;
    }
    // The shared list stops cycles and makes a diamond ancestor apply only once. The top call
    // starts with a null list and does not add itself. So with A inherits B and B inherits A,
    // applying A runs B, then A, then A again, and A's values stand.
    if (inherited != null) {
      if (inherited.Contains(this)) {
        // no recursive inheritence!
        return;
      }
      inherited.Add(this);
    }
    var typeObj = Manager<FileManager>.Instance.ResolveType(type);
    if (typeObj == null) {
      Manager<OctDatManager>.Instance.LogError(context, "Unable to find type " + type);
      return;
    }
    // A mismatch is logged, but application still continues.
    if (!typeObj.IsAssignableFrom(obj.GetType())) {
      Manager<OctDatManager>.Instance.LogError(context, "Type mismatch: " + obj.GetType().Name + " vs " + type );
    }
    if (inherits != null) {
      if (inherited == null) {
        inherited = new List<OctDatObject>();
      }
      foreach (var v in inherits) {
        var oco = Manager<OctDatManager>.Instance.GetOctDatObject(v);
        if (oco != null) {
          oco.Apply(obj, inherited, true);
        } else {
          Manager<OctDatManager>.Instance.LogError(context, "Bad inherit: " + v );
        }
      }
    }
    // Each property is converted with the member's type and current value, so nested objects can
    // update in place. A null value clears the member. An exception is logged and the loop moves
    // on, so one bad property does not stop the rest.
    var info = Manager<OctTypeManager>.Instance.GetInfo(typeObj);
    foreach (var prop in properties) {
      try {
        var member = info.GetMember(prop.name);
        if (member == null) {
          Manager<OctDatManager>.Instance.LogError(prop.value.context, "Failed To Find property: " + prop.name);
          continue;
        }
        // Assume null to mean no reference needed
        if (prop.value == null) {
          member.setter(obj, null);
          continue;
        }
        var existing = member.getter(obj);
        member.setter(obj, prop.value.GetValue(member.member.MemberType(), existing));
      } catch (Exception e) {
        Debug.LogException(e);
        Manager<OctDatManager>.Instance.LogError(prop.value.context, "Exception: " + e.ToString());
      }
    }
    // The id goes through the member named "id" because its setter is private. Since it is written
    // last, it overrides any "id" property in the data.
    if ((obj is OctDatGlobal) && (id != null)) {
      info.GetMember("id").setter(obj, id);
    }
  }

  /// <summary>
  /// Saved references to this object are typed as OctDatObject and keyed by its id.
  /// </summary>
  public Type DataRefType () {
    return typeof(OctDatObject);
  }
  public string DataRefKey () {
    return id;
  }
}


/// Used to convey to an OctDatGlobal's constructor it is being
/// initialized as default, and has no underlying overrides
public struct OctDatGlobalInitializer {
  /// <summary>
  /// True when the constructor should fill default values instead of expecting data to be applied
  /// afterwards.
  /// </summary>
  public bool forDefaults;
  public OctDatGlobalInitializer (bool forDefaults) { this.forDefaults = forDefaults; }
  /// <summary>
  /// Shared instance for default construction.
  /// </summary>
  public static OctDatGlobalInitializer ForDefaults = new OctDatGlobalInitializer(true);
}

/// Represents a sort of read-only global constant. The constructor for this object
/// needs to:
/// 1. Call the base single-argument constructor
/// 2. Set default values of memebers while the forDefaults flag is set
//     In order to discern it from the data-based constructor
public class OctDatGlobal {
  /// One to one with the underlying object for updating purposes
  public OctDatObject octDatObj;

  /// <summary>
  /// Normally written by Apply, by member lookup, after the data properties; SetId allows direct
  /// assignment.
  /// </summary>
  public string id { get; private set; }
  public void SetId (string id) { this.id = id; }

  /// <summary>
  /// The base ignores the initializer, and subclasses read forDefaults themselves.
  /// </summary>
  public OctDatGlobal (OctDatGlobalInitializer initializer) {}

  /// Optional virtual method which is called right after the global
  /// is initialized (instanced and bound to the underlying OctDatObject)
  virtual public void PostInit () { }
}
