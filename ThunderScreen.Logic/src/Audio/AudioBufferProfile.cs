/*
 * Names three audio buffer profiles, each with an explicit integer value.
 */
namespace ThunderScreen.Logic.Audio;

public enum AudioBufferProfile
{
    Low = 10,
    Normal = 20,
    Safe = 40
}
