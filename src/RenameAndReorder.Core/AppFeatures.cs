/*
 * Lists the values for date repair sources, whether a feature is free or its purchases are being
 * set up, and the photo app's feature areas.
 */
namespace RenameAndReorder.Core;

public enum DateRepairMode { Filename, FileModified, FileCreated, CalendarDate, Sequence, CopyField }

public enum ProAccessState
{
    FreeFeature,
    PurchasesBeingSetUp
}

public enum PhotoAppFeature
{
    AiCameraMatching,
    ManualCameraTimes,
    RenamePhotos,
    PhotoDetails,
    OtherPhotoTools,
    BackupsAndRestore
}
