// MediaItem.cs imports this namespace; nothing in it is used yet, so it holds no types.
namespace CinemaGuard.Core.Display;
