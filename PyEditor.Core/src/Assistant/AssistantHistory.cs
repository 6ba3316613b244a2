namespace PyEditor.Core.Assistant;

/// <summary>
/// Turn-based history that completes a request atomically and cannot duplicate an answer
/// when completion and error handling race. Each model request carries a generation token.
/// </summary>
public sealed class AssistantHistory
{
    private readonly List<AssistantMessage> _messages = [];
    private long _generation;
    private bool _pending;

    /// <summary>
    /// Returns a copy so callers cannot observe or mutate later appends.
    /// </summary>
    public IReadOnlyList<AssistantMessage> Messages => _messages.ToArray();

    public long Begin(string question)
    {
        _messages.Add(new AssistantMessage(AssistantRole.User, question));
        _pending = true;
        // Each question invalidates every earlier token, so only the newest request can complete.
        return ++_generation;
    }

    public bool IsCurrent(long token) => _pending && token == _generation;

    public bool Complete(long token, string answer)
    {
        // A stale, already completed or failed token adds nothing, which keeps a racing error path
        // from doubling an answer.
        if (!IsCurrent(token)) return false;
        _pending = false;
        _messages.Add(new AssistantMessage(AssistantRole.Assistant, answer));
        return true;
    }

    public void Fail(long token)
    {
        if (IsCurrent(token)) _pending = false;
    }

    public void Reset()
    {
        // Bumping the generation makes tokens handed out before the reset unusable.
        _generation++;
        _pending = false;
        _messages.Clear();
    }
}
