using UnityEngine;

[ExecuteAlways]
public class ReplacementTest: MonoBehaviour
{
    public Shader Shader;
    public string Tag;

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        if (Shader != null)
        {
            // The camera is disabled so its normal render does not run alongside the manual
            // replacement render below.
            GetComponent<Camera>().enabled = false;
            // Renders every frame with the replacement shader, using Tag to pick which sub-shaders
            // are replaced.
            GetComponent<Camera>().RenderWithShader(Shader, Tag);
        }
  
    }
}
