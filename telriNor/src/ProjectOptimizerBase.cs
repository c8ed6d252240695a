/// <summary>
/// Ten samples per parameter, so 6 parameters give 60, with at most 30 iterations.
/// </summary>
abstract class ProjectOptimizerBase : PoseRetargeter
{
	[System.Runtime.CompilerServices.SpecialName]
	public override int GetSampleCount()
	{
		return this.GetParameterCount() * 10;
	}
	
	[System.Runtime.CompilerServices.SpecialName]
	public override int MaxIterations()
	{
		return 30;
	}
	
	protected override void Initialize(CharacterModel projectContext)
	{
		projectContext.CostFunction.SelectActive();
		// ColorPoseOptimizer.Initialize sets this same flag to false on the project's cost
		// function, so each optimizer sets it again when it starts.
		projectContext.CostFunction.SetFlagOne(true);
		projectContext.CostFunction.SetFlagFour(false);
		projectContext.CostFunction.SetFlagFive(false);
		// Each call replaces Source with a new tracker over the project's character, with all
		// three numeric arguments at zero.
		this.Source = new PoseTracker(projectContext.Character3D, 0.0, 0.0, 0.0);
	}
}
