namespace ValsaNia.HeosClient.Events;

/// <summary>event/player_now_playing_changed.</summary>
public record PlayerNowPlayingChangedEvent(long PlayerId);

/// <summary>event/player_volume_changed.</summary>
public record PlayerVolumeChangedEvent(long PlayerId, int Level, bool Mute);

/// <summary>event/repeat_mode_changed and event/shuffle_mode_changed.</summary>
public record PlayerPlayModeChangedEvent(long PlayerId);

/// <summary>event/player_queue_changed.</summary>
public record PlayerQueueChangedEvent(long PlayerId);
