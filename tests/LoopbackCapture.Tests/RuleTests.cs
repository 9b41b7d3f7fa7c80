using Xunit;

namespace LoopbackCapture.Tests
{
    public class RuleTests
    {
        [Fact]
        public void TopProbabilityUnder0Point3IsUnknown()
        {
            Assert.Equal("unknown", new GenrePrediction(new[] { 0.29f, 0.2f, 0.2f, 0.2f, 0.11f }, "onnx", 0).Label);
            Assert.Equal("electronic", new GenrePrediction(new[] { 0.1f, 0.3f, 0.2f, 0.2f, 0.2f }, "onnx", 0).Label);
        }
    }
}
