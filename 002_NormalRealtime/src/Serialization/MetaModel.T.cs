/*
 * Specializes MetaModel with an extension of type T, which supplies both the model type and the
 * extension object that the base class serializes.
 */
namespace Normal.Realtime.Serialization
{
    public class MetaModel<T> : MetaModel where T : IMetaModelExtension
    {
        private T _modelExtension;

        protected override uint modelType => _modelExtension.modelType;
        protected override IMetaModelExtension modelExtension => _modelExtension;

        public MetaModel(T modelExtension)
        {
            _modelExtension = modelExtension;
        }
    }
}
