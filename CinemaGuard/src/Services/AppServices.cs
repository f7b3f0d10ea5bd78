/*
 * Registers the core services and the view models in one Microsoft.Extensions.DependencyInjection
 * container and builds the provider. Singletons are shared per provider, so the main and models
 * view models reach the same pipeline, queue and settings instances, and the container creates
 * each one on its first request.
 */
using CinemaGuard.Core.Phonon;
using CinemaGuard.Core.Pipeline;
using CinemaGuard.Core.Settings;
using CinemaGuard.Core.Sources;
using CinemaGuard.Core.Speech;
using CinemaGuard.Core.Tools;
using Cinema_Guard.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Cinema_Guard.Services;

/// <summary>Wires the view models to the core services. The settings and tools view models are made fresh each time; the rest live for the app's life.</summary>
public static class AppServices
{
    public static IServiceProvider Build()
    {
        var services = new ServiceCollection();

        // Registered under its interface, so consumers must ask for IProcessRunner rather than
        // ProcessRunner.
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<ToolLocator>();
        services.AddSingleton<PhononService>();
        services.AddSingleton<DockerImagePuller>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<ModelManager>();
        services.AddSingleton<SpeechService>();
        services.AddSingleton<CensorPipeline>();
        services.AddSingleton<QueueRunner>();
        services.AddSingleton<SubloaderService>();
        services.AddSingleton<EmbeddedSubtitleExtractor>();
        services.AddSingleton<UpdateService>();

        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ModelsViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ToolsViewModel>();

        // Each call builds a separate container with its own singletons, so a second call would
        // yield a second set of services.
        return services.BuildServiceProvider();
    }
}
