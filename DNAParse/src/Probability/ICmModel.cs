namespace DNAParse.Probability
{
    /// <summary>
    /// An expected shared-cM distribution per relationship label (the labels
    /// <see cref="RelationshipCalculator.GetRelationship"/> emits, e.g. "2C1R").
    /// </summary>
    public interface ICmModel
    {
        /// <summary>Display name of the model.</summary>
        string Name { get; }

        /// <summary>
        /// Mean, standard deviation and upper bound (cM) for the relationship; false when the model
        /// does not cover it.
        /// </summary>
        bool TryGet(string relationship, out double mean, out double sd, out double max);
    }
}
