using Xunit;

namespace Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Generates_a_script()
        {
            using var project = new Project();
            project.SetKeys();
            project.Run("menu Window/AI Toolbox/Generate Script");
            var output = project.Run($"type {project.Control("text")} rotating cube", "click Generate", "wait", "click Accept", "wait", "windows");
            Assert.Equal("", output);
        }
    }
}
