using Microsoft.EntityFrameworkCore;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services;

public partial class ProductService : IProductService
{
}
