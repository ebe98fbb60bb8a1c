using System;
using System.Linq;
using Xunit;

namespace Obreno.Tests
{
    public class CopierTests
    {
        private static readonly DateTime Taken = new DateTime(2024, 5, 4, 23, 59, 30); // a Saturday

        [Fact]
        public void Convert_ReplacesEveryCode()
        {
            var rule = TestModel.New("JPG", "x").Copiers[0];
            string name = rule.Convert(@"%Y %y %m %d %H %M %S %w %W %k %l %o %e %L0-%L1-%L2 %L %V", "IMG_1234.JPG", Taken,
                "Sony", "ILCE-7", "神奈川県箱根町強羅", 0, "trip", "神奈川県", "箱根町", "強羅", false);
            Assert.Equal("2024 24 05 04 23 59 30 Sa Saturday Sony ILCE-7 IMG_1234 JPG 神奈川県-箱根町-強羅 神奈川県箱根町強羅 trip", name);
        }

        [Fact]
        public void Convert_ShiftsAcrossMidnightCleansTheNameAndAddsTheExtension()
        {
            var rule = TestModel.New("JPG", @"D:\Photo\%Y%m%d_%w\%o__*?|<>""___%V").Copiers[0];

            Assert.Equal(@"D:\Photo\20240505_Su\IMG_1234_trip.JPG", rule.Convert("IMG_1234.JPG", Taken, "", "", "", 60, "trip", "", "", ""));
            // An empty event leaves a trailing underscore, dropped before the dot.
            Assert.Equal(@"D:\Photo\20240504_Sa\IMG_1234.JPG", rule.Convert("IMG_1234.JPG", Taken, "", "", "", 0, "", "", "", ""));
        }

        [Fact]
        public void DuplicateInsertsTheCloneAfterItsSourceAndRemoveDropsIt()
        {
            var model = TestModel.New("JPG", "a");
            var second = new CopierViewModel { ParentViewModel = model, Name = "second", ExtensionsText = "ARW", Outname = "b" };
            model.Copiers.Add(second);
            var first = model.Copiers[0];
            first.ResizerActive = true;
            first.ResizeWidth = 800;
            model.IsDirty = false;

            model.DuplicateCopier(first);
            Assert.True(model.IsDirty);
            Assert.Equal(new[] { "rule", "rule", "second" }, model.Copiers.Select(c => c.Name));
            var clone = model.Copiers[1];
            Assert.NotSame(first, clone);
            Assert.Equal(new object[] { "a", "JPG", true, 800, true }, new object[] { clone.Outname, clone.ExtensionsText, clone.ResizerActive, clone.ResizeWidth, clone.IsCopyEnable });

            model.IsDirty = false;
            model.RemoveCopier(first);
            Assert.True(model.IsDirty);
            Assert.Equal(new[] { clone, second }, model.Copiers);

            // The last rule stays.
            model.RemoveCopier(clone);
            model.RemoveCopier(second);
            Assert.Equal(new[] { second }, model.Copiers);
        }

        [Fact]
        public void Extensions_SplitUpperCasedAndWrittenBack()
        {
            var rule = TestModel.New("jpg, arw  mp4", "x").Copiers[0];
            Assert.Equal(new[] { "JPG", "ARW", "MP4" }, rule.Extensions);
            Assert.Contains("JPG", rule.Extensions);

            rule.Extensions = new System.Collections.Generic.List<string> { "gpx", "Jpg" };
            Assert.Equal("GPX JPG ", rule.ExtensionsText);
            Assert.Equal(new[] { "GPX", "JPG" }, rule.Extensions);

            rule.ExtensionsText = null;
            Assert.Empty(rule.Extensions);
        }

        [Fact]
        public void Outname_WritesALiveSample()
        {
            var model = TestModel.New("JPG", "x");
            model.Copiers[0].Outname = @"C:\%L1\%o";
            Assert.StartsWith(@"C:\箱根町\IMG_1234.JPG" + "\n(", model.MacroSample);
        }
    }
}
