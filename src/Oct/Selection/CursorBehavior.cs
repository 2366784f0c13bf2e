/*
 * Cursor marker object. It registers with SelectionManager in Awake and unregisters in OnDestroy.
 * It plays a named clip by advancing it manually, shrinks near the end, and destroys itself when
 * the clip finishes.
 */
using System.Linq;
using UnityEngine;


namespace Oct.Selection {
	public class CursorBehavior : OctBehavior {
		Animation anims;
		AnimationState anim;
		/// <summary>
		/// Speed is set to 0 so Unity does not advance the clip. Update advances it by unscaled
		/// time instead, so it keeps running while the time scale is zero.
		/// </summary>
		public void PlayAnimation(string name){
			if(this.anims[name] != null){
				this.anims.Play(name);
				this.anim = this.anims[name];
				this.anim.speed = 0f;
			}
		}
		public override void InitInstancedMaterial(Renderer renderer, Material mat){
			base.InitInstancedMaterial(renderer,mat);
			mat.shader = ManagerBehavior.Instance.CursorShader;
		}
		public void Awake(){
			Manager<SelectionManager>.Instance.AddCursor(this);
			this.anims = this.GetComponent<Animation>();
		}
		public void OnDestroy(){
			Manager<SelectionManager>.Instance.RemoveCursor(this);
		}
		public void Update(){
			if(this.anim != null){
				this.anim.time += Time.unscaledDeltaTime;
				if(this.anim.time >= this.anim.clip.length){
					this.anim.time = this.anim.clip.length;
					Destroy(this.gameObject);
				}
				// Scale stays at 1 until the last sixth of the clip. For a 1 s clip: at 0.5 s,
				// 6×0.5=3 is clamped to 1; at 0.9 s the scale is 0.6.
				float scale = Mathf.Min(6f*(1f-this.anim.time/this.anim.clip.length),1f);
				this.transform.localScale = Vector3.one*scale;
			}
		}

	}
}
