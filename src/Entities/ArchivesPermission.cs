using System;
using System.Collections.Generic;
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class ArchivesPermission
{
    #region document-permission

    #endregion

}
