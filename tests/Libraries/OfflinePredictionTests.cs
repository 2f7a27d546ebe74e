using BRAVANIA.DeviceLib.Uniview.OfflineTimePrediction;
using Xunit;

namespace TorraTra.Tests.Libraries;

public class OfflinePredictionTests
{
    [Fact]
    public void Predict_gives_the_linear_estimate_and_its_interval()
    {
        var result = UniviewOfflineTimePredictor.Predict(new UniviewOfflinePredictionInput(10, 3, 10, 2000));

        Assert.Equal(50.4, result.ExpectedSeconds, 6);
        Assert.Equal(33.9, result.MinSeconds, 6);
        Assert.Equal(66.9, result.MaxSeconds, 6);
        Assert.Equal(UniviewOfflineTimePredictor.DefaultModelVersion, result.ModelVersion);
    }

    [Fact]
    public void Predict_clamps_the_input_and_never_goes_below_zero()
    {
        var options = new UniviewOfflinePredictionOptions { BaseOffsetSeconds = -100 };

        var result = UniviewOfflineTimePredictor.Predict(new UniviewOfflinePredictionInput(0, -3, 0, -5), options);

        Assert.Equal(0, result.MinSeconds);
        Assert.True(result.MaxSeconds >= result.MinSeconds);
    }

    [Fact]
    public void Comparison_event_measures_the_error_against_the_interval()
    {
        var evt = new UniviewOfflinePredictionComparisonEvent
        {
            PredictedExpectedSeconds = 50, PredictedMinSeconds = 40, PredictedMaxSeconds = 60, ObservedSeconds = 65,
        };

        Assert.Equal(15, evt.AbsoluteErrorSeconds);
        Assert.False(evt.InsidePredictedInterval);
    }
}
