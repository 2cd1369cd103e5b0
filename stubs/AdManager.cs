// Stand-in for the ad service behind StageManager.RetryCurrentStage, written for these scripts; not
// the real service. It shows no ad.
using UnityEngine;

public class AdManager : MonoBehaviour
{
    /// <summary>
    /// Shows no ad and hands the retry straight back.
    /// </summary>
    public void HandleRetryRequest(System.Action onRetry)
    {
        onRetry?.Invoke();
    }
}
