/*
 * Contract for revision selection over one, two, three or four design models, returning one
 * nullable int per model.
 */
namespace TORLENIX.RevitConnector.Interfaces.Import
{
    public interface IDesignModelOptionService
    {
        public int? ShowRevisionSelection( string designModelId, bool onlyPublicRevisions );
        /// <summary>
        /// Two-model form: the tuple's first item matches the vent model id, the second the pipe
        /// model id.
        /// </summary>
        public ( int? ventRevision, int? pipeRevision ) ShowRevisionSelection( string ventDesignModelId, string pipeDesignModelId, bool onlyPublicRevisions );
        /// <summary>
        /// Three-model form adds the energy model as the third item.
        /// </summary>
        public ( int? ventRevision, int? pipeRevision, int? energyRevision ) ShowRevisionSelection( string ventDesignModelId, string pipeDesignModelId, string energyDesignModelId, bool onlyPublicRevisions );
        /// <summary>
        /// Takes the same arguments and returns the same shape as the three-model form above, so
        /// only the name tells the two apart.
        /// </summary>
        public ( int? ventRevision, int? pipeRevision, int? energyRevision ) ShowOptionalRevisionSelection( string ventDesignModelId, string pipeDesignModelId, string energyDesignModelId, bool onlyPublicRevisions );
        /// <summary>
        /// The optional selection with the electrical model in the third slot and the energy model
        /// in the fourth.
        /// </summary>
        public ( int? SelectedRevisionIndex1, int? SelectedRevisionIndex2, int? SelectedRevisionIndex3, int? SelectedRevisionIndex4 ) ShowOptionalRevisionSelection( string ventDesignModelId, string pipeDesignModelId, string electricalDesignModelId, string energyDesignModelId, bool onlyPublicRevisions );
    }
}
