/*
 * Exposes create, list, get, update and delete endpoints for products under api/products. Requests
 * and responses carry ProductDto, which the mapper converts to and from the Product entity. All
 * reads and writes go through the repository bound to ShopLocator, and every write is saved before
 * the response is returned.
 */
using MapsterMapper;
using Microsoft.AspNetCore.Mvc;
using VisionFramework.Core.Database;

namespace VisionFramework.Example.Controllers;

/// <summary>
/// 商品接口：通过仓储增删改查，通过映射器转换为传输对象
/// </summary>
[ApiController]
[Route("api/products")]
public class ProductsController(IRepository<Product, ShopLocator> repository, IMapper mapper) : ControllerBase
{
    [HttpPost]
    public async Task<ProductDto> Create(ProductDto dto)
    {
        var entry = await repository.InsertNowAsync(mapper.Map<Product>(dto));
        return mapper.Map<ProductDto>(entry.Entity);
    }

    [HttpGet]
    public async Task<PagedList<ProductDto>> List(int page = 1, int size = 10)
    {
        // The always-true filter selects every product, and rows are ordered by Id before page and
        // size take their slice. Only the items are mapped; the paging figures are copied
        // unchanged.
        var products = await repository.ToPagedListAsync(p => true, page, size, p => p.Id);
        return new PagedList<ProductDto>(mapper.Map<List<ProductDto>>(products.Items), products.PageIndex, products.PageSize, products.TotalCount);
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<ProductDto>> Get(int id)
    {
        var product = await repository.SingleOrDefaultAsync(p => p.Id == id);
        return product is null ? NotFound() : mapper.Map<ProductDto>(product);
    }

    [HttpPut("{id}")]
    public async Task<ActionResult<ProductDto>> Update(int id, ProductDto dto)
    {
        var product = await repository.SingleOrDefaultAsync(p => p.Id == id);
        if (product is null) return NotFound();
        // The route id overrides any Id in the body, so mapping onto the tracked entity cannot
        // change its key.
        dto.Id = id;
        mapper.Map(dto, product);
        await repository.SaveNowAsync();
        return mapper.Map<ProductDto>(product);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(int id)
    {
        if (!await repository.DeleteByKeyAsync(id)) return NotFound();
        await repository.SaveNowAsync();
        return NoContent();
    }
}
