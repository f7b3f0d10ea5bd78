namespace Cinema_Guard.ViewModels;

/// <summary>What the Docker row's one button does on the Tools page, from what the last check found.</summary>
public enum DockerAction
{
    /// <summary>No button: nothing is missing, or there is no NVIDIA card to use Docker for.</summary>
    None,

    /// <summary>Docker is not installed: open Docker Desktop's download page.</summary>
    GetDocker,

    /// <summary>Docker is installed but its engine is not running.</summary>
    StartDocker,

    /// <summary>Docker runs but Phonon's GPU image is missing.</summary>
    DownloadImage,
}
