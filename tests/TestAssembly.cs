using Xunit;

// The engine stand-in's frame loop and objects are static state shared by every test: run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts on a fresh frame loop with its own data folder (PlayerPrefs), removed afterwards;
// the errors and warnings the game logs meanwhile are kept.
public abstract class EngineTest : System.IDisposable
{
	protected readonly string dataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GameTests", System.Guid.NewGuid().ToString("N"));
	protected readonly System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
	protected readonly System.Collections.Generic.List<string> warnings = new System.Collections.Generic.List<string>();

	protected EngineTest()
	{
		UnityEngine.FrameLoop.Reset();
		UnityEngine.Application.persistentDataPath = dataPath;
		UnityEngine.Application.logMessageReceived += OnLog;
	}

	public virtual void Dispose()
	{
		UnityEngine.Application.logMessageReceived -= OnLog;
		UnityEngine.FrameLoop.Reset();
		if (System.IO.Directory.Exists(dataPath))
			System.IO.Directory.Delete(dataPath, true);
	}

	void OnLog(string condition, string stackTrace, UnityEngine.LogType type)
	{
		if (type == UnityEngine.LogType.Error || type == UnityEngine.LogType.Exception)
			errors.Add(condition);
		if (type != UnityEngine.LogType.Log)
			warnings.Add(condition);
	}
}
