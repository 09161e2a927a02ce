/*
 * Names the pad protocol's command and event kinds as two enums, whose upper-case member names are
 * their string forms.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RadioAutomation.PadPro.Data;

namespace RadioAutomation.PadPro.Protocol;

public enum PadCommandType
{
    /// <summary>
    /// Member order fixes each member's numeric value, so inserting one renumbers every member
    /// after it.
    /// </summary>
    GET_STATE, PING, TRIGGER_BUTTON, SET_CHANNEL_GAIN, SET_CHANNEL_EQ, SET_CHANNEL_VOLUME,
    SET_CHANNEL_PAN, SET_CHANNEL_MUTE, SET_CHANNEL_ON, START_VOICE_FADE, STOP_VOICE_FADE,
    PLAY, PAUSE, STOP, NEXT, FADE_OUT, SEARCH_LIBRARY, LOAD_PLAYLIST, ADD_TO_QUEUE,
    PLAY_NEXT, START_PFL, STOP_PFL, ENABLE_AUTOMATION, DISABLE_AUTOMATION, LOAD_PRESET
}

public enum PadEventType
{
    ACK, ERROR, PONG, SNAPSHOT, PLAYBACK_STARTED, PLAYBACK_ENDED, PLAYBACK_POSITION, MIXER_CHANGED,
    METERS, QUEUE_CHANGED, AUTOMATION_CHANGED, ON_AIR_CHANGED, CONFIG_PUBLISHED,
    BUTTON_STATE_CHANGED, PFL_CHANGED, CONNECTION_STATUS
}
