/// <summary>
/// Holds the state of one item as plain get/set pairs: text fields for title, message, description
/// and path, an ActivationState, a FileType flags value, and active, dirty and locked flags. No
/// setter validates its value or reacts to it. TrialEditionHandler.HasChanges fills one of these
/// objects and passes it to the config store's TryApply.
/// </summary>
sealed class ItemContext
{
    private string _title;
    private ActivationState _status;
    private string _message;
    /// <summary>
    /// FileType is a flags enum, so this field can hold a combination. For example, Html | Model is
    /// 6.
    /// </summary>
    private FileType _priority;
    private bool _active;
    private bool _dirty;
    private bool _locked;
    private string _description;
    private string _path;

    public string GetTitle()
    {
        return _title;
    }

    public void SetTitle(string title)
    {
        _title = title;
    }

    public ActivationState GetStatus()
    {
        return _status;
    }

    public void SetStatus(ActivationState status)
    {
        _status = status;
    }

    public string GetMessage()
    {
        return _message;
    }

    public void SetMessage(string message)
    {
        _message = message;
    }

    public FileType GetPriority()
    {
        return _priority;
    }

    public void SetPriority(FileType priority)
    {
        _priority = priority;
    }

    public bool GetActive()
    {
        return _active;
    }

    public void SetActive(bool active)
    {
        _active = active;
    }

    public bool GetDirty()
    {
        return _dirty;
    }

    public void SetDirty(bool dirty)
    {
        _dirty = dirty;
    }

    public bool GetLocked()
    {
        return _locked;
    }

    public void SetLocked(bool locked)
    {
        _locked = locked;
    }

    public string GetDescription()
    {
        return _description;
    }

    public void SetDescription(string description)
    {
        _description = description;
    }

    public string GetPath()
    {
        return _path;
    }

    public void SetPath(string path)
    {
        _path = path;
    }
}

/// <summary>
/// The licensed parts an item concerns; the licence dialog tests them as flags.
/// </summary>
[System.Flags]
enum FileType { Project = 1, Html = 2, Model = 4, Link = 8, Configuration = 16 }
