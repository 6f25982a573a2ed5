// TEMP: placeholder so the compiler reaches method bodies; the owner of DetPhysics deletes this file.
public partial class DetPhysics { public void PointCheckAllRoundedRects() { } }
