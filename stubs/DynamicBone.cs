// Stand-in for the DynamicBone component: the members named in src/Brateria/Shared. Bone physics is not rebuilt.
public class DynamicBone : UnityEngine.MonoBehaviour
{
    public void SetupParticles() { }
    public void InitTransforms() { }
    void ResetParticlesPosition() { }
    public void UpdateDynamicBones(float t) { }
}
