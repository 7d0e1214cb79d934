/*
 * Plays sequences of audio files over Bluetooth on thread-pool threads and lets callers cancel
 * them by id. The scheduler is itself the dictionary of active sequences. Schedule adds an entry
 * under scheduleLock and queues the playback task, and the task removes its own entry when it
 * ends, whether it finished, was stopped or failed.
 */
using Checkbox20_CommonTypes;
using Checkbox20Device;

namespace Checkbox20_Device;

class SpeechSequence
{
    public int Id { get; private set; }
    public string[] AudioFiles { get; private set; }
    public int RetryCounter { get; set; }
    public int RetryPause { get; private set; }
    public bool IsTerminationRequested { get; set; }

    public SpeechSequence(int id, string[] audioFiles, int retryCounter, int retryPause)
    {
        Id = id;
        AudioFiles = audioFiles;
        RetryCounter = retryCounter;
        RetryPause = retryPause;
    }
}

class SpeechPlayScheduler : Dictionary<int, SpeechSequence>
{
    private int idCounter;
    private readonly object scheduleLock = new object();
    
    private void SpeechPlayTask(SpeechSequence speechSequence)
    {
        try
        {
            // Plays the files retryCounter + 1 times, with a pause after every pass. For a counter
            // of 2, the passes run with the counter at 2, 1 and 0, and then the loop breaks.
            do
            {
                foreach (var audioFile in speechSequence.AudioFiles)
                {
                    CbBluetooth.GetInstance().PlayAudioFile(audioFile);
                }
                
                Thread.Sleep(speechSequence.RetryPause);
                if (speechSequence.RetryCounter <= 0)
                {
                    break;
                }
                speechSequence.RetryCounter--;
            } while (!speechSequence.IsTerminationRequested);
        }
        catch (Exception ex)
        {
            CbLogger.Error(typeof(SpeechPlayScheduler), ex);
        }
        finally
        {
            lock (scheduleLock)
            {
                if (ContainsKey(speechSequence.Id))
                {
                    Remove(speechSequence.Id);
                }
            }
        }
    }
    
    public int Schedule(string[] audioFiles, int retryCounter, int retryPause)
    {
        int id;
        SpeechSequence speechSequence;
        lock (scheduleLock)
        {
            id = idCounter++;
            speechSequence = new SpeechSequence(id, audioFiles, retryCounter, retryPause);
            Add(id, speechSequence);
        }
        
        ThreadPool.QueueUserWorkItem(SpeechPlayTask, speechSequence, true);
        return id;
    }

    /// <summary>
    /// Only sets a flag, which the task checks after a full pass and its pause, so playback can go
    /// on for that long. An unknown or already finished id is ignored.
    /// </summary>
    public void Stop(int id)
    {
        lock (scheduleLock)
        {
            if (ContainsKey(id))
            {
                // Trigger async abortion of ongoing speech play task.
                this[id].IsTerminationRequested = true;
                // Clean up will be done by the task itself.
            }
        }
    }
}
