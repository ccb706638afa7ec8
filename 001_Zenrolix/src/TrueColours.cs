using System.Collections.Generic;
using Godot;

namespace Zenrolix;

/// <summary>
/// Swaps each 3D mesh's <i>sRGB</i> material colour for its
/// <i>sRGB-to-linear</i> equivalent as the mesh enters the tree, while the
/// true-colours option is on. Meshes with a material override are left alone,
/// and each converted material is duplicated once and then shared.
/// </summary>
public static class TrueColours
{
	/// <summary>
	/// Keyed by the source material, so every mesh sharing one material gets the same converted
	/// copy and each is duplicated only once.
	/// </summary>
	private static readonly Dictionary<Material, Material> Fixed = new();
	private static bool _hooked;

	public static void Hook(SceneTree tree)
	{
		// NodeAdded must be subscribed once; a second subscription would apply every mesh twice.
		if (_hooked) return;
		_hooked = true;
		tree.NodeAdded += node =>
		{
			if (UserOptions.TrueColours && node is MeshInstance3D mesh) Apply(mesh);
		};
	}

	private static void Apply(MeshInstance3D mesh)
	{
		// A mesh-wide override or a per-surface override already decides the colour, so those are
		// never replaced.
		if (mesh.MaterialOverride != null || mesh.Mesh == null) return;
		for (var i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
		{
			if (mesh.GetSurfaceOverrideMaterial(i) != null) continue;
			if (mesh.Mesh.SurfaceGetMaterial(i) is not StandardMaterial3D material) continue;
			if (!Fixed.TryGetValue(material, out var fixedMaterial))
			{
				var linear = (StandardMaterial3D)material.Duplicate(false);
				var c = material.AlbedoColor;
				// Alpha is kept as is; only the colour channels are converted.
				linear.AlbedoColor = new Color(c.SrgbToLinear(), c.A);
				if (material.EmissionEnabled)
					linear.Emission = material.Emission.SrgbToLinear();
				fixedMaterial = linear;
				Fixed[material] = fixedMaterial;
			}
			mesh.SetSurfaceOverrideMaterial(i, fixedMaterial);
		}
	}
}
