namespace Miralor.Launcher.Link;

// The shell's link object and its file, as Link.cs exports them under ComWrappers.
interface IShellLink
{
    void GetPath(nint file, int max, nint data, uint flags);
    void SetIDList(nint list);
    void GetDescription(nint name, int max);
    void SetDescription(string name);
    void GetWorkingDirectory(nint dir, int max);
    void SetWorkingDirectory(string dir);
    void GetArguments(nint args, int max);
    void SetArguments(string args);
    void SetHotkey(ushort key);
    void SetShowCmd(int show);
    void SetIconLocation(string path, int icon);
    void SetRelativePath(string path, uint reserved);
    void Resolve(nint window, uint flags);
    void SetPath(string file);
}

interface IPersistFile
{
    int IsDirty();
    void Load(string file, uint mode);
    void Save(string file, bool remember);
    void SaveCompleted(string file);
}

// The tables Link.cs hands out by address; nothing fills them yet.
struct ShellLinkVtable;

struct PersistFileVtable;
