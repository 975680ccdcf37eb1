/*
 * Abstracts settings persistence as loading and saving one whole AppSettings object.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ThunderScreen.Logic.Audio;
using ThunderScreen.Logic.Devices;
using ThunderScreen.Logic.Input;
using ThunderScreen.Logic.Rendering;
using ThunderScreen.Logic.Video;

namespace ThunderScreen.Logic.Settings;

public interface ISettingsStore
{
    AppSettings Load();
    void Save(AppSettings settings);
}
