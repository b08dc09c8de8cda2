using pelvarex.Shared.Events;
using pelvarex.Shared.Progress;
using pelvarex.Shared.Telemetry;
using pelvarex.Shared.WritePath;
using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Data;
using pos_app.Shared.Helpers;
using pos_app.Shared.Logging;
using pos_app.Shared.Sync;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
}
