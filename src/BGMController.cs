/*
 * Plays the assigned audio source on a loop from the first frame and lets other code stop, resume
 * or fade it out. Each fade is a coroutine that lowers the volume to zero, stops playback, then
 * puts back the volume recorded when the first of the overlapping fades began; runningFades counts
 * live fades so only that first one records it.
 */
using UnityEngine;

public class BGMController : MonoBehaviour
{
    public AudioSource audioSource;

    float volumeBeforeFades;
    int runningFades;

    void Start()
    {
        if (audioSource != null)
        {
            audioSource.loop = true;
            audioSource.Play();
        }
    }

    public void StopBGM()
    {
        if (audioSource.isPlaying)
            audioSource.Stop();
    }

    public void ResumeBGM()
    {
        if (!audioSource.isPlaying)
            audioSource.Play();
    }
    public void FadeOut(float duration = 2.0f)
    {
        // Overlapping fades each lower from their own start volume, but all restore the volume
        // from before the first of them.
        StartCoroutine(FadeOutCoroutine(duration));
    }

    System.Collections.IEnumerator FadeOutCoroutine(float duration)
    {
        float startVol = audioSource.volume;
        if (runningFades++ == 0)
            volumeBeforeFades = startVol;
        float time = 0;

        while (time < duration)
        {
            audioSource.volume = Mathf.Lerp(startVol, 0, time / duration);
            time += Time.deltaTime;
            yield return null;
        }

        // The volume is put back after stopping, so a later ResumeBGM plays at the earlier level
        // instead of silently.
        audioSource.Stop();
        audioSource.volume = volumeBeforeFades;
        runningFades--;
    }
}
