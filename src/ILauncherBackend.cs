using System;
using System.Threading.Tasks;

enum LauncherStage { Intro, Key, Checking, Connecting, Updating, Downloading, Verifying, WaitingForGame, Starting, Complete, Error }

/// <summary>
/// What the launcher's flow and host drive: the licence, the install and the navigator's start.
/// </summary>
interface ILauncherBackend
{
    bool Allowed { get; }
    bool Busy { get; }
    string Status { get; }
    void Activate(string key);
    void Poll();
    Task Install(Action<LauncherStage> stage);
    bool GameRunning();
    Task Launch();
}
