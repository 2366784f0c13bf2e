using UnityEngine;

public class PropFragmentBehavior : MonoBehaviour
{
    public DemolishedPropBehavior demolished;
    public RayFire.RayfireRigid rigid;

    // Called from manager after everything's settled, we don't care anymore.
    public void CheckSleeping()
    {
        // Destroy rigid body after sleeping.
        if ( rigid != null )
        {
            if ( rigid.physics.rigidBody.IsSleeping() )
            {
                Destroy( rigid.physics.rigidBody );
                Destroy( rigid );
                rigid = null;
            }
            else if ( Manager<TimeManager>.Instance.seconds > demolished.demolishedAt + 60.0f )
            {
                // Remove piece after it hasn't settled for 60 seconds.
                Destroy();
            }
        }
    }

    // Destroy fragment.
    public void Destroy()
    {
        // Yourn't for you.
        demolished.RemoveFragment( this );
        demolished.RenderersDirty();
        Manager<PropManager>.Instance.RemoveDemolishedFragment( this );

        // Cya.
        Destroy( gameObject );
    }
}
