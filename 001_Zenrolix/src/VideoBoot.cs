using Godot;

namespace Zenrolix;

/// <summary>
/// Applies the saved display settings before the first scene draws, so the game
/// opens already borderless by default instead of switching windows afterwards.
/// </summary>
public partial class VideoBoot : Node
{
	public override void _EnterTree()
	{
		// Settings must be loaded before anything is applied, or the defaults would be applied
		// instead.
		UserOptions.Load();
		UserOptions.ApplyVideo();
		UserOptions.ApplyFrames();
		UserOptions.ApplyAudio();
		// Input actions are set up here too, before any scene reads them.
		ControlMap.EnsureActions();
		GD.Print($"VIDEO {UserOptions.PresentationLabel} {UserOptions.Width}x{UserOptions.Height}");
	}

	public override void _Ready()
	{
		// Once more after the window exists.
		GetTree().CreateTimer(0.4).Timeout += WindowIcon.Apply;
	}
}
