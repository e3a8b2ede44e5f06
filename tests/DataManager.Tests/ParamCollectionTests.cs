/*
 * Tests the parameter type table and the parameter collection directly: which name and value pairs
 * the type check accepts, how the default category names share one store, how a value kept per
 * time answers reads between its changes, and which entries a copy carries across. Each collection
 * test builds its own collections in using blocks, so they are disposed at the end. The class has
 * no Host collection attribute, so xUnit may run it beside the host tests.
 */
using Alsaren.DataManager.Base;
using Alsaren.DataManager.Data;
using Alsaren.DataManager.Infrastructure;
using Xunit;

namespace Alsaren.DataManager.Tests
{
    public class ParamCollectionTests
    {
        [Fact]
        public void VerifyTypeAcceptsKnownNamesOfTheListedType()
        {
            // VerifyType returns the name itself when the value fits the listed type, BadType when
            // the name is listed with another type, and NotFound when the table does not list the
            // name.
            var map = ParamTypes.ModeRecord;
            Assert.Equal(RecordParams.ImagingReferenceDepth, ParamTypes.VerifyType(map, RecordParams.ImagingReferenceDepth, 2.5));
            // The int 3 is accepted for the reference depth just as the double 2.5 is, while the
            // string "deep" is not.
            Assert.Equal(RecordParams.ImagingReferenceDepth, ParamTypes.VerifyType(map, RecordParams.ImagingReferenceDepth, 3));
            Assert.Equal(RecordParams.BadType, ParamTypes.VerifyType(map, RecordParams.ImagingReferenceDepth, "deep"));
            Assert.Equal(RecordParams.ColorMapTable, ParamTypes.VerifyType(map, RecordParams.ColorMapTable, "any"));
            // MediaUID is absent from the mode record table, so the answer is NotFound rather than
            // BadType.
            Assert.Equal(RecordParams.NotFound, ParamTypes.VerifyType(map, RecordParams.MediaUID, "uid"));
            // With no value given, FrameIndex is looked up in the record table and is not found
            // there.
            Assert.Equal(RecordParams.NotFound, ParamTypes.VerifyType(ParamTypes.Record, RecordParams.FrameIndex));
        }

        [Fact]
        public void InputAndOutputShareTheDefaultCategory()
        {
            using (var collection = new ParameterCollection())
            {
                // After AddDefaultCategory, Internal, Input and Output all resolve to one category
                // object and Acq to another. The count of 2 shows that the three default names add
                // a single category between them.
                collection.AddDefaultCategory();
                var internalCategory = collection.GetCategory(ParamCategoryEnum.Internal);
                Assert.Same(internalCategory, collection.GetCategory(ParamCategoryEnum.Input));
                Assert.Same(internalCategory, collection.GetCategory(ParamCategoryEnum.Output));
                Assert.NotSame(internalCategory, collection.GetCategory(ParamCategoryEnum.Acq));
                Assert.Equal(2, collection.TotalCategories());
                Assert.True(ParameterCollection.IsDefaultCategory(ParamCategoryEnum.Output));
                Assert.False(ParameterCollection.IsDefaultCategory(ParamCategoryEnum.Transient));
            }
        }

        [Fact]
        public void CategorisedValuesKeepTheirHistory()
        {
            using (var collection = new ParameterCollection())
            {
                var cat = ParamCategoryEnum.Transient;
                // The last argument is the time of the change: FrameIndex becomes 5 at 1.0 and 7
                // at 2.0. Setting 7 again at 3.0 answers NoChange because the value is the same.
                Assert.Equal(ParameterAccessStatus.Ok, collection.SetParameter(cat, RecordParams.FrameIndex, 5, 1.0));
                Assert.Equal(ParameterAccessStatus.Ok, collection.SetParameter(cat, RecordParams.FrameIndex, 7, 2.0));
                Assert.Equal(ParameterAccessStatus.NoChange, collection.SetParameter(cat, RecordParams.FrameIndex, 7, 3.0));
                object value = null;
                // A read at 1.5 falls between the two changes and gives 5, the value set at 1.0. A
                // read at 9.0, past the last change, gives 7.
                Assert.True(collection.GetParameter(cat, RecordParams.FrameIndex, ref value, 1.5));
                Assert.Equal(5, value);
                Assert.True(collection.GetParameter(cat, RecordParams.FrameIndex, ref value, 9.0));
                Assert.Equal(7, value);
                // A name never set fails, and so does a set name asked for under a category it was
                // not set in.
                Assert.False(collection.GetParameter(cat, RecordParams.ClipType, ref value, 1.0));
                Assert.False(collection.GetParameter(ParamCategoryEnum.Acq, RecordParams.FrameIndex, ref value, 1.0));
                // Without an owner, a history change outside Transient has no one to tell.
                Assert.Equal(ParameterAccessStatus.Ok, collection.SetParameter(ParamCategoryEnum.Analytics, RecordParams.FrameIndex, 5, 1.0));
            }
        }

        [Fact]
        public void CopyFromSkipsParametersHoldingNull()
        {
            using (var from = new ParameterCollection())
            using (var to = new ParameterCollection())
            {
                // ClipType is stored with a null value. CopyFrom over the whole time axis brings
                // FrameIndex across, but the copy's Transient category has no ClipType entry at
                // all.
                from.SetParameter(ParamCategoryEnum.Transient, RecordParams.FrameIndex, 4, 1.0);
                from.SetParameter(ParamCategoryEnum.Transient, RecordParams.ClipType, null, 1.0);
                to.CopyFrom(from, TimeInterval.WholeTimeAxis);
                object value = null;
                Assert.True(to.GetParameter(ParamCategoryEnum.Transient, RecordParams.FrameIndex, ref value, 2.0));
                Assert.Equal(4, value);
                BuiltInParameter clip;
                Assert.False(to.GetCategory(ParamCategoryEnum.Transient).TryGetValue(RecordParams.ClipType, out clip));
            }
        }
    }
}
