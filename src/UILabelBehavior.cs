/*
 * A text label whose TextMeshPro links hold character ids. Left-clicking a link selects that
 * character and focuses the camera on it, and any link under the mouse stops the click from
 * reaching the world.
 */
using System.Globalization;
using TMPro;
using UnityEngine;

public class UILabelBehavior : UITextBehavior {

  public string GetClickedLink() {
    // The index is -1 when no link is under the mouse. A null camera is what TextMeshPro expects
    // for overlay canvases.
    int linkIndex = TMP_TextUtilities.FindIntersectingLink(this.textMesh, Input.mousePosition, null);
    if (linkIndex != -1) {
      TMP_LinkInfo linkInfo = this.textMesh.textInfo.linkInfo[linkIndex];
      return linkInfo.GetLinkID();
    } else {
      return "";
    }
  }

  public override bool InterceptLeftClick() {
    string link = this.GetClickedLink();
    if (link != "") {
      // Link IDs are parsed as invariant integers, so an ID that is not numeric throws here.
      int characterId = int.Parse(link, NumberStyles.Any, NumberFormatInfo.InvariantInfo);
      Character character = Manager<CharacterManager>.Instance.CharacterById(characterId);
      if (character != null) {
        Manager<SelectionManager>.Instance.Select(character.behavior, Manager<SelectionManager>.Instance.AddToSelection(), true, true);
        Manager<CameraManager>.Instance.FocusOn(character.pos, false);
      }
      // The click counts as handled even when no character matches the id.
      return true;
    } else {
      return false;
    }
  }

  public override bool BlockWorldClick() {
    if (base.BlockWorldClick()) return true;

    string link = this.GetClickedLink();
    if (link != "") {
      return true;
    }
    return false;
  }
}
