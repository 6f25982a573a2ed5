// TEMP: placeholders so the compiler reaches method bodies; the owner of these types deletes this file.
public partial class ShootScaleChange { public void Shoot() { } public void spawnRayCastEffect() { } public void ApplyScaleChange() { } }
public partial class ShootQuantum { public void Shoot() { } }
public partial class ShootDuplicator { public void Shoot() { } }
