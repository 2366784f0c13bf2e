/*
 * Builds an editor panel for one effect emitter type, plus the popout windows that edit its
 * range-valued members. The main panel creates one labeled row per setting in Start. Each input
 * handler parses its text, writes the result straight into the shared emitter type and calls the
 * owning effect editor's Refresh, and this panel's own Refresh rewrites every row from the type. A
 * range button opens a popout whose contents class is picked from the runtime type of the member's
 * current value. That popout is handed the same emitter type, the reflected member and this panel,
 * so its edits refresh this panel, and choosing a new range kind replaces the member's value and
 * reopens the matching editor. SetEditor and SetType must be called before Start runs, since Start
 * ends with a Refresh that reads both.
 */
using System;
using System.Reflection;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Assertions;
using TMPro;

public class UIEffectEmitterEditorWindowContents: UIWindowContents {

  /// <summary>
  /// Owning effect editor; every successful edit in this panel ends by calling its Refresh.
  /// </summary>
  public UIEffectEditorWindowContents editor { get; private set; }

  public void SetEditor(UIEffectEditorWindowContents editor) { this.editor = editor; }

  /// <summary>
  /// Emitter being edited; the handlers below write into it directly instead of keeping values of
  /// their own.
  /// </summary>
  public EffectEmitterType type { get; private set; }

  public void SetType(EffectEmitterType type) { this.type = type; }

  /// <summary>
  /// Uses as, so this yields null rather than throwing when type is any other emitter class.
  /// </summary>
  ImageEffectEmitterType imageType { get { return type as ImageEffectEmitterType; } }

  UIInputBoxBehavior idInput;
  UIButtonBehavior typeButton;
  UIInputBoxBehavior prefabNameInput;
  UIInputBoxBehavior imageNameInput;
  UIToggleBehavior billboardToggle;
  UIToggleBehavior billboardRotatesToggle;
  UIInputBoxBehavior billboardOffsetXInput;
  UIInputBoxBehavior billboardOffsetYInput;
  UIInputBoxBehavior billboardOffsetZInput;
  UIInputBoxBehavior tilingXInput;
  UIInputBoxBehavior tilingYInput;
  UIInputBoxBehavior perSecondInput;
  UIInputBoxBehavior lifetimeInput;
  UIInputBoxBehavior burstInput;
  UIInputBoxBehavior loopAfterInput;
  UIInputBoxBehavior startAtInput;
  UIInputBoxBehavior stopAtInput;
  UIButtonBehavior scaleRangeButton;
  UIButtonBehavior positionRangeButton;
  UIButtonBehavior velocityRangeButton;
  UIButtonBehavior rotationRangeButton;
  UIButtonBehavior lifetimeScaleRangeButton;
  UIButtonBehavior colorKeysButton;
  UIButtonBehavior scaleKeysButton;

  void TypeClicked() {
  }

  /// <summary>
  /// Runs on every text change, not only when editing ends, so the id is updated per keystroke and
  /// an empty box passes an empty string to SetId.
  /// </summary>
  void IdUpdated(string value) {
    type.SetId(value);
    editor.Refresh();
  }

  /// <summary>
  /// Fires only when editing ends, so a reference is built once per committed path rather than for
  /// each half-typed one. The path is resolved against the streaming assets folder, and PostInit
  /// runs on the type after the prefab is replaced.
  /// </summary>
  void EndPrefabEdit(string path) {
    type.prefab = new OctDatPrefabReference(Application.streamingAssetsPath, path);
    type.PostInit();
    editor.Refresh();
  }

  /// <summary>
  /// Same end-of-edit pattern as the prefab box, but the image change is not followed by PostInit.
  /// </summary>
  void EndImageEdit(string path) {
    imageType.image = new OctDatTextureReference(Application.streamingAssetsPath, path);
    editor.Refresh();
  }

  /// <summary>
  /// Any toggle value other than On is stored as false.
  /// </summary>
  void ToggleBillboard(UIToggleBehavior.Value value) {
    imageType.billboard = value == UIToggleBehavior.Value.On;
    editor.Refresh();
  }

  void ToggleBillboardRot(UIToggleBehavior.Value value) {
    imageType.billboardRotation = value == UIToggleBehavior.Value.On;
    editor.Refresh();
  }

  /// <summary>
  /// Parses with invariant rules and NumberStyles.Float: "0.25" and "1e3" (1000) are accepted,
  /// while "0,25", an empty box or a half-typed "-" fail. A failed parse leaves both the value and
  /// the display untouched, and every float handler below follows the same pattern.
  /// </summary>
  void SetBillboardOffsetX(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      imageType.billboardOffset.x = f;
      editor.Refresh();
    }
  }

  void SetBillboardOffsetY(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      imageType.billboardOffset.y = f;
      editor.Refresh();
    }
  }

  void SetBillboardOffsetZ(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      imageType.billboardOffset.z = f;
      editor.Refresh();
    }
  }

  /// <summary>
  /// Tiling X and Y are separate boxes, each writing one component of imageType.tiling.
  /// </summary>
  void SetTilingX(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      imageType.tiling.x = f;
      editor.Refresh();
    }
  }

  void SetTilingY(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      imageType.tiling.y = f;
      editor.Refresh();
    }
  }

  void SetPerSecond(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      type.perSecond = f;
      editor.Refresh();
    }
  }

  void SetLifetime(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      type.lifetime = f;
      editor.Refresh();
    }
  }

  /// <summary>
  /// Unlike the float handlers, this uses int.TryParse with the current culture's integer rules, so
  /// "2.5" or "1e3" is rejected and burst keeps its old value.
  /// </summary>
  void SetBurst(string value) {
    int i;
    if(int.TryParse(value, out i)) {
      type.burst = i;
      editor.Refresh();
    }
  }

  void SetLoopAfter(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      type.loopAfter = f;
      editor.Refresh();
    }
  }

  void SetStartAt(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      type.startAt = f;
      editor.Refresh();
    }
  }

  void SetStopAt(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      type.stopAt = f;
      editor.Refresh();
    }
  }

  /// <summary>
  /// Resolves the named member on EffectEmitterType; a name that resolves to nothing opens no
  /// popout.
  /// </summary>
  void EditVectorRange(string field, UIButtonBehavior parent) {
    var member = typeof(EffectEmitterType).TryGetMember(field);
    if(member != null) {
      EditVectorRange(member, parent);
    }
  }

  /// <summary>
  /// Public so that a vector range popup can reopen itself after its kind changes. The popout is
  /// anchored to parent, and the member's current value is read by reflection from type.
  /// </summary>
  public void EditVectorRange(MemberInfo member, UIButtonBehavior parent) {
    var window = Manager<UIManager>.Instance.AddPopoutWindow(parent);
    var range = member.GetValue(type);

    // This default contents class, used when the value is null or of a kind not listed below,
    // shows only the Type row.
    Type contentsType = typeof(UIEffectEmitterVectorRangeEditorPopupWindowContents);

    if(range is ConstantVectorRange) {
      contentsType = typeof(UIEffectEmitterConstantVectorRangeEditorPopupWindowContents);
    } else if(range is RandomVectorRange) {
      contentsType = typeof(UIEffectEmitterRandomVectorRangeEditorPopupWindowContents);
    } else if(range is RandomSphereVectorRange) {
      contentsType = typeof(UIEffectEmitterRandomSphereVectorRangeEditorPopupWindowContents);
    }

    // The setters run right after the contents are instanced, before Unity calls their Start,
    // which reads range to build its rows. SetRange receives null through as when the value is not
    // a VectorRange.
    var rangeContents = (UIEffectEmitterVectorRangeEditorPopupWindowContents)window.InstanceContents(contentsType);
    rangeContents.SetEditor(this);
    rangeContents.SetMember(member);
    rangeContents.SetType(type);
    rangeContents.SetRange(range as VectorRange);
    rangeContents.SetParent(parent);
  }

  void EditFloatRange(string field, UIButtonBehavior parent) {
    var member = typeof(EffectEmitterType).TryGetMember(field);
    if(member != null) {
      EditFloatRange(member, parent);
    }
  }

  /// <summary>
  /// Same flow as EditVectorRange, with two known float range kinds instead of three.
  /// </summary>
  public void EditFloatRange(MemberInfo member, UIButtonBehavior parent) {
    var window = Manager<UIManager>.Instance.AddPopoutWindow(parent);
    var range = member.GetValue(type);

    Type contentsType = typeof(UIEffectEmitterFloatRangeEditorPopupWindowContents);

    if(range is ConstantFloatRange) {
      contentsType = typeof(UIEffectEmitterConstantFloatRangeEditorPopupWindowContents);
    } else if(range is RandomFloatRange) {
      contentsType = typeof(UIEffectEmitterRandomFloatRangeEditorPopupWindowContents);
    }

    var rangeContents = (UIEffectEmitterFloatRangeEditorPopupWindowContents)window.InstanceContents(contentsType);
    rangeContents.SetEditor(this);
    rangeContents.SetMember(member);
    rangeContents.SetType(type);
    rangeContents.SetRange(range as FloatRange);
    rangeContents.SetParent(parent);
  }

  /// <summary>
  /// These field names are looked up by reflection, so they must match members of EffectEmitterType
  /// exactly; a name that no longer matches makes its button do nothing.
  /// </summary>
  void ScaleRangeClicked() {
    EditVectorRange("scaleRange", scaleRangeButton);
  }

  void PositionRangeClicked() {
    EditVectorRange("position", positionRangeButton);
  }

  void VelocityRangeClicked() {
    EditVectorRange("velocity", velocityRangeButton);
  }

  void RotationRangeClicked() {
    EditVectorRange("rotation", rotationRangeButton);
  }

  void LifetimeScaleRangeClicked() {
    EditFloatRange("lifetimeScale", lifetimeScaleRangeButton);
  }

  /// <summary>
  /// The keys popup is given type.color and this panel as its editor, and is anchored to
  /// UIElementBehavior.current cast to a button.
  /// </summary>
  void ColorKeysClicked() {
    var window = Manager<UIManager>.Instance.AddPopoutWindow(UIElementBehavior.current as UIButtonBehavior);
    var popup = window.InstanceContents<UIEffectEditorColorKeysPopupWindowContents>();
    popup.SetEditor(this);
    popup.SetKeys(type.color);
  }

  void ScaleKeysClicked() {
    var window = Manager<UIManager>.Instance.AddPopoutWindow(UIElementBehavior.current as UIButtonBehavior);
    var popup = window.InstanceContents<UIEffectEditorFloatKeysPopupWindowContents>();
    popup.SetEditor(this);
    popup.SetKeys(type.scale);
  }

  /// <summary>
  /// Every box is created empty and filled by the Refresh at the end, so type and editor must
  /// already be set. Rows are added in this order, which does not follow the field order above.
  /// </summary>
  protected override void Start() {
    base.Start();

    {
      idInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Id"), "").AddValueChangedHandler(IdUpdated);
    }

    {
      typeButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Type"), "", TypeClicked);
    }

    {
      // Prefab and image use end-edit handlers, so partial paths are never turned into references;
      // the numeric boxes below use value-changed handlers and apply each keystroke that parses.
      prefabNameInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Prefab"), "").AddEndEditHandler(EndPrefabEdit);
    }

    {
      imageNameInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Image"), "").AddEndEditHandler(EndImageEdit);
    }

    {
      billboardToggle = Manager<UIManager>.Instance.AddToggle(AddLabeledRow("Billboard"), ToggleBillboard);
    }

    {
      billboardRotatesToggle = Manager<UIManager>.Instance.AddToggle(AddLabeledRow("Billboard Rot"), ToggleBillboardRot);
    }

    {
      billboardOffsetXInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Billboard Off X"), "").AddValueChangedHandler(SetBillboardOffsetX);
    }

    {
      billboardOffsetYInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Billboard Off Y"), "").AddValueChangedHandler(SetBillboardOffsetY);
    }

    {
      billboardOffsetZInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Billboard Off Z"), "").AddValueChangedHandler(SetBillboardOffsetZ);
    }

    {
      tilingXInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Tiling X"), "").AddValueChangedHandler(SetTilingX);
    }

    {
      tilingYInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Tiling Y"), "").AddValueChangedHandler(SetTilingY);
    }

    {
      startAtInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Start At"), "").AddValueChangedHandler(SetStartAt);
    }

    {
      stopAtInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Stop At"), "").AddValueChangedHandler(SetStopAt);
    }

    {
      perSecondInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Per Second"), "").AddValueChangedHandler(SetPerSecond);
    }

    {
      lifetimeInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Lifetime"), "").AddValueChangedHandler(SetLifetime);
    }

    {
      burstInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Burst"), "").AddValueChangedHandler(SetBurst);
    }

    {
      loopAfterInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Loop After"), "").AddValueChangedHandler(SetLoopAfter);
    }

    scaleRangeButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Scale"), "", ScaleRangeClicked);
    positionRangeButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Position"), "", PositionRangeClicked);
    velocityRangeButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Velocity"), "", VelocityRangeClicked);
    rotationRangeButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Rotation"), "", RotationRangeClicked);
    lifetimeScaleRangeButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Lifetime Scale"), "", LifetimeScaleRangeClicked);

    {
      colorKeysButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Color Keys"), "", ColorKeysClicked);
    }

    {
      scaleKeysButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Scale Keys"), "", ScaleKeysClicked);
    }

    Refresh();
  }

  /// <summary>
  /// Rewrites every row from type, then refreshes the owning editor, so a change made in a popout
  /// reaches both this panel and the effect editor.
  /// </summary>
  public override void Refresh() {
    base.Refresh();
    idInput.SetText(type.id);
    // Type.ToString gives the full class name, namespace included.
    typeButton.SetText(type.GetType().ToString());
    prefabNameInput.SetText(type.prefab.path);
    imageNameInput.SetText(imageType.image.path);
    billboardToggle.SetValue(imageType.billboard);
    billboardRotatesToggle.SetValue(imageType.billboardRotation);
    // Shown in invariant culture, as the setters parse it, so the text parses back.
    billboardOffsetXInput.SetText(imageType.billboardOffset.x.ToString(CultureInfo.InvariantCulture));
    billboardOffsetYInput.SetText(imageType.billboardOffset.y.ToString(CultureInfo.InvariantCulture));
    billboardOffsetZInput.SetText(imageType.billboardOffset.z.ToString(CultureInfo.InvariantCulture));
    tilingXInput.SetText(imageType.tiling.x.ToString(CultureInfo.InvariantCulture));
    tilingYInput.SetText(imageType.tiling.y.ToString(CultureInfo.InvariantCulture));
    startAtInput.SetText(type.startAt.ToString(CultureInfo.InvariantCulture));
    stopAtInput.SetText(type.stopAt.ToString(CultureInfo.InvariantCulture));
    perSecondInput.SetText(type.perSecond.ToString(CultureInfo.InvariantCulture));
    lifetimeInput.SetText(type.lifetime.ToString(CultureInfo.InvariantCulture));
    // Formatted with the current culture, matching the culture SetBurst parses with.
    burstInput.SetText(type.burst.ToString());
    loopAfterInput.SetText(type.loopAfter.ToString(CultureInfo.InvariantCulture));
    // A null range or key set shows as None; anything else shows its own ToString.
    scaleRangeButton.SetText(type.scaleRange == null ? "None" : type.scaleRange.ToString());
    positionRangeButton.SetText(type.position == null ? "None" : type.position.ToString());
    velocityRangeButton.SetText(type.velocity == null ? "None" : type.velocity.ToString());
    rotationRangeButton.SetText(type.rotation == null ? "None" : type.rotation.ToString());
    lifetimeScaleRangeButton.SetText(type.lifetimeScale == null ? "None" : type.lifetimeScale.ToString());
    colorKeysButton.SetText(type.color == null ? "None" : type.color.ToString());
    scaleKeysButton.SetText(type.scale == null ? "None" : type.scale.ToString());
    editor.Refresh();
  }
}

/// <summary>
/// Base popout for one vector-range member. It only offers a Type row for switching the range kind,
/// and subclasses add rows for their own fields after base.Start. All of its inputs arrive through
/// the setters before Start.
/// </summary>
public class UIEffectEmitterVectorRangeEditorPopupWindowContents: UIWindowContents {

  public UIEffectEmitterEditorWindowContents editor { get; private set; }

  public void SetEditor(UIEffectEmitterEditorWindowContents editor) { this.editor = editor; }

  public EffectEmitterType type { get; private set; }

  public void SetType(EffectEmitterType type) { this.type = type; }

  /// <summary>
  /// Reflected member of EffectEmitterType that this popout reads and replaces, used together with
  /// type in SetValue.
  /// </summary>
  public MemberInfo member { get; private set; }

  public void SetMember(MemberInfo member) { this.member = member; }

  public VectorRange range { get; private set; }

  public void SetRange(VectorRange range) { this.range = range; }

  /// <summary>
  /// Button the popout anchors to, kept so a replacement popout can open at the same spot.
  /// </summary>
  public UIButtonBehavior parent { get; private set; }

  public void SetParent(UIButtonBehavior parent) { this.parent = parent; }

  UIButtonBehavior typeButton;

  /// <summary>
  /// Opens a selection popup whose options carry the range class to create, with null standing for
  /// removing the range.
  /// </summary>
  void TypeClicked() {
    var window = Manager<UIManager>.Instance.AddPopupWindow(true, false, false);
    var popup = window.InstanceContents<UISelectionPopupWindowContents>();
    popup.AddOption("None", null);
    popup.AddOption("Constant", typeof(ConstantVectorRange));
    popup.AddOption("Random", typeof(RandomVectorRange));
    popup.AddOption("RandomSphere", typeof(RandomSphereVectorRange));
    popup.AddCallback(TypeChosen);
  }

  /// <summary>
  /// Both branches write the member, refresh the emitter panel and destroy this popout's window.
  /// Only a non-null choice reopens an editor, which EditVectorRange builds from the new value's
  /// runtime type. Choosing Random while the range is already Random still replaces it with a new
  /// default instance, so the old min and max are lost.
  /// </summary>
  void TypeChosen(string caption, object obj) {
    if(obj == null) {
      member.SetValue(type, null);
      editor.Refresh();
      GameObject.Destroy(window.gameObject);
      return;
    }
    // Activator.CreateInstance needs the chosen class to have a public parameterless constructor.
    member.SetValue(type, Activator.CreateInstance(obj as Type));
    editor.Refresh();
    GameObject.Destroy(window.gameObject);
    editor.EditVectorRange(member, parent);
  }

  protected override void Start() {
    base.Start();

    {
      // The caption is the full runtime type name of the current range, or None when the member is
      // null.
      typeButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Type"), range == null ? "None" : range.GetType().ToString(), TypeClicked);
    }
  }
}

/// <summary>
/// Edits the min and max corners of a RandomVectorRange in place. Each box starts from the current
/// component as invariant text, and any change that parses refreshes the emitter panel, which
/// updates the range button's caption.
/// </summary>
public class UIEffectEmitterRandomVectorRangeEditorPopupWindowContents: UIEffectEmitterVectorRangeEditorPopupWindowContents {
  UIInputBoxBehavior minXInput;
  UIInputBoxBehavior minYInput;
  UIInputBoxBehavior minZInput;
  UIInputBoxBehavior maxXInput;
  UIInputBoxBehavior maxYInput;
  UIInputBoxBehavior maxZInput;

  /// <summary>
  /// Non-null only when EditVectorRange picked this class for a RandomVectorRange value; range is
  /// cast again on each access.
  /// </summary>
  RandomVectorRange randomRange { get { return range as RandomVectorRange; } }

  /// <summary>
  /// Writes one component of min. Nothing keeps min at or below max, so min.x 5 with max.x 2 is
  /// stored just as typed.
  /// </summary>
  void MinXUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      randomRange.min.x = f;
      editor.Refresh();
    }
  }

  void MinYUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      randomRange.min.y = f;
      editor.Refresh();
    }
  }

  void MinZUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      randomRange.min.z = f;
      editor.Refresh();
    }
  }

  void MaxXUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      randomRange.max.x = f;
      editor.Refresh();
    }
  }

  void MaxYUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      randomRange.max.y = f;
      editor.Refresh();
    }
  }

  void MaxZUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      randomRange.max.z = f;
      editor.Refresh();
    }
  }

  /// <summary>
  /// base.Start adds the Type row first, so the six component rows follow it.
  /// </summary>
  protected override void Start() {
    base.Start();

    {
      minXInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Min X"), randomRange.min.x.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(MinXUpdated);
    }

    {
      minYInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Min Y"), randomRange.min.y.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(MinYUpdated);
    }

    {
      minZInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Min Z"), randomRange.min.z.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(MinZUpdated);
    }

    {
      maxXInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Max X"), randomRange.max.x.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(MaxXUpdated);
    }

    {
      maxYInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Max Y"), randomRange.max.y.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(MaxYUpdated);
    }

    {
      maxZInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Max Z"), randomRange.max.z.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(MaxZUpdated);
    }
  }
}

/// <summary>
/// Edits the offset and radius of a RandomSphereVectorRange, following the same parse-write-refresh
/// pattern as the box range editor.
/// </summary>
public class UIEffectEmitterRandomSphereVectorRangeEditorPopupWindowContents: UIEffectEmitterVectorRangeEditorPopupWindowContents {
  UIInputBoxBehavior offsetXInput;
  UIInputBoxBehavior offsetYInput;
  UIInputBoxBehavior offsetZInput;
  UIInputBoxBehavior radiusInput;

  /// <summary>
  /// Cast again on each access, like randomRange in the box editor.
  /// </summary>
  RandomSphereVectorRange sphereRange { get { return range as RandomSphereVectorRange; } }

  void OffsetXUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      sphereRange.offset.x = f;
      editor.Refresh();
    }
  }

  void OffsetYUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      sphereRange.offset.y = f;
      editor.Refresh();
    }
  }

  void OffsetZUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      sphereRange.offset.z = f;
      editor.Refresh();
    }
  }

  /// <summary>
  /// Any parsed value is stored, including a zero or negative radius.
  /// </summary>
  void RadiusUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      sphereRange.radius = f;
      editor.Refresh();
    }
  }

  /// <summary>
  /// Boxes are seeded from the current offset and radius after base.Start adds the Type row.
  /// </summary>
  protected override void Start() {
    base.Start();

    {
      offsetXInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Offset X"), sphereRange.offset.x.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(OffsetXUpdated);
    }

    {
      offsetYInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Offset Y"), sphereRange.offset.y.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(OffsetYUpdated);
    }

    {
      offsetZInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Offset Z"), sphereRange.offset.z.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(OffsetZUpdated);
    }

    {
      radiusInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Radius"), sphereRange.radius.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(RadiusUpdated);
    }
  }
}

/// <summary>
/// Float counterpart of the vector range popout, with the same setter-before-Start contract and
/// Type row but two range kinds instead of three.
/// </summary>
public class UIEffectEmitterFloatRangeEditorPopupWindowContents: UIWindowContents {

  public UIEffectEmitterEditorWindowContents editor { get; private set; }

  public void SetEditor(UIEffectEmitterEditorWindowContents editor) { this.editor = editor; }

  public EffectEmitterType type { get; private set; }

  public void SetType(EffectEmitterType type) { this.type = type; }

  public MemberInfo member { get; private set; }

  public void SetMember(MemberInfo member) { this.member = member; }

  public FloatRange range { get; private set; }

  public void SetRange(FloatRange range) { this.range = range; }

  public UIButtonBehavior parent { get; private set; }

  public void SetParent(UIButtonBehavior parent) { this.parent = parent; }

  UIButtonBehavior typeButton;

  /// <summary>
  /// The None option carries null, which TypeChosen takes as a request to clear the member.
  /// </summary>
  void TypeClicked() {
    var window = Manager<UIManager>.Instance.AddPopupWindow(true, false, false);
    var popup = window.InstanceContents<UISelectionPopupWindowContents>();
    popup.AddOption("None", null);
    popup.AddOption("Constant", typeof(ConstantFloatRange));
    popup.AddOption("Random", typeof(RandomFloatRange));
    popup.AddCallback(TypeChosen);
  }

  /// <summary>
  /// Mirrors the vector version: None nulls the member, and any other choice stores a new default
  /// instance, closes this popout and reopens EditFloatRange on the same member and anchor.
  /// </summary>
  void TypeChosen(string caption, object obj) {
    if(obj == null) {
      member.SetValue(type, null);
      editor.Refresh();
      GameObject.Destroy(window.gameObject);
      return;
    }
    member.SetValue(type, Activator.CreateInstance(obj as Type));
    editor.Refresh();
    GameObject.Destroy(window.gameObject);
    editor.EditFloatRange(member, parent);
  }

  protected override void Start() {
    base.Start();

    {
      typeButton = Manager<UIManager>.Instance.AddButton(AddLabeledRow("Type"), range == null ? "None" : range.GetType().ToString(), TypeClicked);
    }
  }
}

/// <summary>
/// Edits the min and max of a RandomFloatRange as two invariant-culture boxes.
/// </summary>
public class UIEffectEmitterRandomFloatRangeEditorPopupWindowContents: UIEffectEmitterFloatRangeEditorPopupWindowContents {
  UIInputBoxBehavior minInput;
  UIInputBoxBehavior maxInput;

  RandomFloatRange randomRange { get { return range as RandomFloatRange; } }

  /// <summary>
  /// No ordering between min and max is enforced: typing "3" into Min while Max is 1 stores min 3
  /// and max 1.
  /// </summary>
  void MinUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      randomRange.min = f;
      editor.Refresh();
    }
  }

  void MaxUpdated(string value) {
    float f;
    if(float.TryParse(value, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out f)) {
      randomRange.max = f;
      editor.Refresh();
    }
  }

  /// <summary>
  /// Both boxes are seeded from the current values after base.Start adds the Type row.
  /// </summary>
  protected override void Start() {
    base.Start();

    {
      minInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Min"), randomRange.min.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(MinUpdated);
    }

    {
      maxInput = Manager<UIManager>.Instance.AddInputBox(AddLabeledRow("Max"), randomRange.max.ToString(CultureInfo.InvariantCulture)).AddValueChangedHandler(MaxUpdated);
    }
  }
}
