/*
 * Backs a modal quick menu. It loads the quick-list products and a per-barcode sales rank in
 * parallel, optionally groups the products into category cards, and fills the Products grid in one
 * of two orders: best-selling, or a persisted hand order. Each level (cards and products) has its
 * own auto/fixed flag, read from settings at construction and saved on every switch. Reordering
 * arrives either through the click-to-move state (MovingProduct/MovingCategory) or through direct
 * calls to ReorderAsync/ReorderCategoryAsync; both renumber positions in memory, re-sort the view
 * at once and then persist through the product or category service. LoadProductsAsync must finish
 * before the grid, the cards or any reorder has data, and choosing a product hands it to the
 * dialog and closes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Screens.Inventory.Dialogs;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Shared.Components
{
    /// <summary>
    /// ViewModel for the Quick Menu Dialog - grid of products
    /// </summary>
    public class QuickMenuDialogViewModel : BaseViewModel
    {
        /// <summary>
        /// Owning dialog: it receives the chosen product, is asked to close, and gets focus moved
        /// into its products list when a category opens.
        /// </summary>
        private readonly QuickMenuDialog _dialog;
        /// <summary>
        /// Full loaded quick list. Every grid, card count and reorder is derived from it, and each
        /// load replaces it wholesale.
        /// </summary>
        private List<Models.Product> _allProducts = new List<Models.Product>();
        /// <summary>
        /// Barcode to units sold over SALES_RANK_DAYS. A barcode that is missing counts as 0, so in
        /// auto mode unsold products sort after every sold one.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, double> _salesRank = new System.Collections.Generic.Dictionary<string, double>();
        private bool _isCategoriesLevel;
        /// <summary>
        /// Starts from ShowCategoryLevel on each load; BuildCategoryCardsAsync then overwrites it
        /// with whether any loaded product matched a receipt category.
        /// </summary>
        private bool _hasCategoryLevel;
        /// <summary>
        /// Card whose products are on screen; null means the whole list. Its Id is reused to
        /// rebuild the grid after reorders, sort switches and recolouring.
        /// </summary>
        private QuickMenuCategoryCard? _currentCategory;
        /// <summary>
        /// Sales-receipt categories level. When false, the Quick Menu shows one flat products grid
        /// with no category cards and no back-arrow navigation; set it to <c>true</c> to show the
        /// category cards first.
        /// </summary>
        public static bool ShowCategoryLevel { get; } = false;

        public bool IsCategoriesLevel
        {
            get => _isCategoriesLevel;
            set
            {
                // Dependent properties are raised only when the value actually changes, since
                // SetProperty returns false for an equal value.
                if (SetProperty(ref _isCategoriesLevel, value))
                {
                    OnPropertyChanged(nameof(IsProductsLevel));
                    OnPropertyChanged(nameof(ShowBackButton));
                    OnPropertyChanged(nameof(HeaderTitle));
                    OnPropertyChanged(nameof(IsCurrentAutoSort));
                }
            }
        }

        /// <summary>
        /// False while the cards are shown or when nothing was loaded, so the grid and the empty
        /// state never claim the screen together.
        /// </summary>
        public bool IsProductsLevel => !_isCategoriesLevel && !IsEmptyList;
        /// <summary>
        /// The back arrow appears only on the products level, and only when there is a category
        /// level to return to.
        /// </summary>
        public bool ShowBackButton => !_isCategoriesLevel && _hasCategoryLevel;
        /// <summary>
        /// True when the Quick Menu is in category-cards mode — i.e. at least one sales-receipt
        /// category exists. <see cref="ShowCategoryLevel"/> gates the entry into it.
        /// </summary>
        public bool HasCategoryLevelForTest => _hasCategoryLevel;

        /// <summary>
        /// On the products level inside an opened category the header shows that category's name;
        /// otherwise it shows the fixed menu title.
        /// </summary>
        public string HeaderTitle => !_isCategoriesLevel && _currentCategory != null
            ? _currentCategory.Name
            : "القائمة السريعة";

        private ObservableCollection<Models.Product> _products = new ObservableCollection<Models.Product>();
        /// <summary>
        /// ShowProductsFor replaces this collection instead of mutating it. The setter goes through
        /// SetProperty so bindings pick up each new instance.
        /// </summary>
        public ObservableCollection<Models.Product> Products
        {
            get => _products;
            set
            {
                SetProperty(ref _products, value);
            }
        }

        /// <summary>
        /// Displayed cards. SortCategoryCards rebuilds this from _categoryCardsPool and puts a
        /// fresh "All" card first; that card never lives in the pool.
        /// </summary>
        public ObservableCollection<QuickMenuCategoryCard> CategoryCards { get; }
            = new ObservableCollection<QuickMenuCategoryCard>();

        /// <summary>Full (unfiltered) category-card pool — the card list is re-sorted from this.</summary>
        private List<QuickMenuCategoryCard> _categoryCardsPool = new List<QuickMenuCategoryCard>();

        /// <summary>
        /// -1 means no selection. ShowProductsFor resets it to 0 only when the new grid has items
        /// and leaves it unchanged otherwise.
        /// </summary>
        private int _selectedIndex = -1;
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                SetProperty(ref _selectedIndex, value);
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            // IsEmptyList depends on IsLoading, so a list only counts as empty once loading has
            // finished.
            set { if (SetProperty(ref _isLoading, value)) { OnPropertyChanged(nameof(IsEmptyList)); OnPropertyChanged(nameof(IsProductsLevel)); } }
        }

        public bool IsEmptyList => _allProducts.Count == 0 && !IsLoading;

        // ============ Sorting: auto vs fixed-drag order — PER LEVEL ============

        private bool _categoriesAutoSort = true;

        /// <summary>
        /// Auto sorting (default): categories by best-selling over the last 14 receipt days; products
        /// inside a category by best-selling too. Drag-and-drop is disabled in this mode.
        /// Off: the user arranges items by drag-and-drop, and the order is kept.
        /// </summary>
        public bool CategoriesAutoSort
        {
            get => _categoriesAutoSort;
            // Toggling this also switches the category move handles and, when cards are on screen,
            // the current-level mode indicator.
            set { if (SetProperty(ref _categoriesAutoSort, value)) { OnPropertyChanged(nameof(IsCurrentAutoSort)); OnPropertyChanged(nameof(ShowCategoryMoveHandles)); } }
        }

        private bool _productsAutoSort = true;
        public bool ProductsAutoSort
        {
            get => _productsAutoSort;
            // Products-level counterpart of CategoriesAutoSort; each level keeps its own mode.
            set { if (SetProperty(ref _productsAutoSort, value)) { OnPropertyChanged(nameof(IsCurrentAutoSort)); OnPropertyChanged(nameof(ShowProductMoveHandles)); } }
        }

        /// <summary>The sort mode of the level currently on screen.</summary>
        public bool IsCurrentAutoSort => IsCategoriesLevel ? CategoriesAutoSort : ProductsAutoSort;

        /// <summary>
        /// Handles show only in fixed mode. ArmMoveProduct and ArmMoveCategory also refuse to arm
        /// in auto mode, so a hidden handle cannot start a move.
        /// </summary>
        public bool ShowProductMoveHandles => !ProductsAutoSort;
        public bool ShowCategoryMoveHandles => !CategoriesAutoSort;

        // ---- click-to-move state machine (tablet-friendly) ----

        private Models.Product? _movingProduct;
        public Models.Product? MovingProduct
        {
            // Only the arm, cancel and click handlers change the armed product; the private setter
            // keeps binding from doing so.
            get => _movingProduct;
            private set { if (SetProperty(ref _movingProduct, value)) { OnPropertyChanged(nameof(IsMoveModeActive)); OnPropertyChanged(nameof(MoveHintText)); } }
        }

        private QuickMenuCategoryCard? _movingCategory;
        public QuickMenuCategoryCard? MovingCategory
        {
            get => _movingCategory;
            private set { if (SetProperty(ref _movingCategory, value)) { OnPropertyChanged(nameof(IsMoveModeActive)); OnPropertyChanged(nameof(MoveHintText)); } }
        }

        /// <summary>
        /// Arming one kind clears the other, so at most one of the two is set at a time.
        /// </summary>
        public bool IsMoveModeActive => MovingProduct != null || MovingCategory != null;
        public string MoveHintText
        {
            get
            {
                // The name comes from whichever item is armed; with nothing armed the hint is
                // empty.
                var name = MovingProduct?.Name ?? MovingCategory?.Name;
                return name != null
                    ? "نقل «" + name + "» — انقر البطاقة التي سيحلّ محلّها"
                    : string.Empty;
            }
        }

        /// <summary>
        /// Clears both markers. Sort switches and going back to the cards use it so a stale move
        /// cannot finish on another level.
        /// </summary>
        public void CancelMove() { MovingProduct = null; MovingCategory = null; }

        /// <summary>
        /// Toggles the marker: tapping the armed product again disarms it. Example: arm A, then arm
        /// A again, gives null; arm A, then arm B, gives B.
        /// </summary>
        private void ArmMoveProduct(Models.Product? product)
        {
            if (product == null || ProductsAutoSort) return;
            MovingCategory = null;       // one click-to-move at a time
            MovingProduct = ReferenceEquals(MovingProduct, product) ? null : product;
        }

        /// <summary>
        /// Pinned cards and auto mode never arm, which keeps the "All" card fixed in first place.
        /// </summary>
        private void ArmMoveCategory(QuickMenuCategoryCard? card)
        {
            if (card == null || card.IsPinned || CategoriesAutoSort) return;
            MovingProduct = null;
            MovingCategory = ReferenceEquals(MovingCategory, card) ? null : card;
        }

        /// <summary>
        /// A product card click: move mode marks this product to take the tapped product's place;
        /// otherwise it selects (single click).
        /// </summary>
        public async void HandleProductCardClick(Models.Product? product)
        {
            // With nothing armed, a tap selects the product and closes the dialog.
            if (product == null) return;
            var marking = MovingProduct;
            if (marking == null) { SelectProduct(product); return; }
            // The marker is cleared before the await, so a second tap during the save starts
            // fresh. Tapping the armed product itself only disarms; any other product makes the
            // armed one take its place, inserted before it.
            MovingProduct = null;
            if (!ReferenceEquals(marking, product)) await ReorderAsync(marking, product);
        }

        /// <summary>Click-to-move endpoint: "نهاية القسم" — the marked card moves to the end.</summary>
        private async System.Threading.Tasks.Task MoveToEndAsync()
        {
            // A null drop target makes either reorder append the armed item at the end of its hand
            // order.
            var mp = MovingProduct;
            if (mp != null)
            {
                MovingProduct = null;
                await ReorderAsync(mp, null);
            }
            else if (MovingCategory is { } mc)
            {
                MovingCategory = null;
                await ReorderCategoryAsync(mc, null);
            }
        }

        public ICommand CustomizeColorCommand { get; }
        public ICommand OpenCategoryCommand { get; }
        public ICommand BackToCategoriesCommand { get; }
        public ICommand SetAutoSortCommand { get; }
        public ICommand SetFixedSortCommand { get; }
        public ICommand ArmMoveProductCommand { get; }
        public ICommand ArmMoveCategoryCommand { get; }
        public ICommand CancelMoveCommand { get; }
        public ICommand MoveToEndCommand { get; }

        /// <summary>
        /// Wires the commands and reads both sort modes from saved settings. The backing fields are
        /// set directly, so construction raises no change notifications.
        /// </summary>
        public QuickMenuDialogViewModel(QuickMenuDialog dialog)
        {
            _dialog = dialog;
            // The "as" casts give null for a parameter of the wrong type, and every handler
            // ignores null.
            CustomizeColorCommand = new RelayCommand(param => CustomizeColor(param as Models.Product));
            OpenCategoryCommand = new RelayCommand(param => OpenCategory(param as QuickMenuCategoryCard));
            BackToCategoriesCommand = new RelayCommand(() => BackToCategories());
            SetAutoSortCommand = new RelayCommand(() => SetSortMode(true));
            SetFixedSortCommand = new RelayCommand(() => SetSortMode(false));
            ArmMoveProductCommand = new RelayCommand(param => ArmMoveProduct(param as Models.Product));
            ArmMoveCategoryCommand = new RelayCommand(param => ArmMoveCategory(param as QuickMenuCategoryCard));
            CancelMoveCommand = new RelayCommand(() => CancelMove());
            // Fire-and-forget from the command's point of view; MoveToEndAsync reports its own
            // save errors.
            MoveToEndCommand = new RelayCommand(async () => await MoveToEndAsync());

            var sales = SettingsService.Load().Sales;
            _categoriesAutoSort = sales.QuickMenuCategoriesAutoSort;
            _productsAutoSort = sales.QuickMenuProductsAutoSort;
        }

        /// <summary>
        /// TEST ONLY: renders a preloaded product set into the grid without touching the database.
        /// </summary>
        internal System.Threading.Tasks.Task ShowPreloadedForTest(IReadOnlyList<Models.Product> products)
        {
            // Swaps in the given products with an empty rank, so auto mode falls back to RowNumber
            // and then Name.
            _allProducts = products.ToList();
            _salesRank = new System.Collections.Generic.Dictionary<string, double>();
            _currentCategory = null;
            IsCategoriesLevel = false;
            OnPropertyChanged(nameof(IsEmptyList));
            ShowProductsFor(null);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Sales rank window: total units sold per barcode over the recent receipt days —
        /// drives the best-selling ordering (auto mode).
        /// </summary>
        private const int SALES_RANK_DAYS = 14;

        public async System.Threading.Tasks.Task LoadProductsAsync()
        {
            // IsLoading is raised first so the empty state stays hidden while the queries run.
            IsLoading = true;
            try
            {
                var loadTask = System.Threading.Tasks.Task.Run(async () =>
                {
                    // Each background task creates its own DI scope, so the two concurrent queries
                    // never share a scoped service instance.
                    using var scope = App.ServiceProvider.CreateScope();
                    var service = scope.ServiceProvider.GetRequiredService<IProductService>();
                    return await service.GetQuickListAsync();
                });

                // Best-selling rank over the recent receipt window, fetched alongside the list
                // query; a ranking failure degrades to list order.
                var rankTask = System.Threading.Tasks.Task.Run(async () =>
                {
                    // A rank failure yields an empty rank and the menu still loads; a list failure
                    // falls through to the outer catch.
                    try
                    {
                        using var scope = App.ServiceProvider.CreateScope();
                        var service = scope.ServiceProvider.GetRequiredService<IProductService>();
                        return await service.GetQuickMenuSalesRankAsync(SALES_RANK_DAYS);
                    }
                    catch
                    {
                        return new System.Collections.Generic.Dictionary<string, double>();
                    }
                });

                // The list is awaited first; if it throws, the rank result is never read and the
                // error dialog is shown.
                var products = await loadTask;
                _allProducts = products.ToList();
                _salesRank = await rankTask;

                // BuildCategoryCardsAsync may turn this back to false when no loaded product
                // belongs to a receipt category.
                _hasCategoryLevel = ShowCategoryLevel; // see the property note
                if (_hasCategoryLevel)
                {
                    await BuildCategoryCardsAsync();
                }

                // Property changes and collection updates are marshalled to the UI thread, because
                // continuations after the awaits may run elsewhere.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(IsEmptyList));
                    if (_hasCategoryLevel)
                    {
                        // Categories level first: category cards, then (on open) the product grid.
                        IsCategoriesLevel = true;
                    }
                    else
                    {
                        // No sales-receipt categories → single products level, no cards, no back arrow.
                        _currentCategory = null;
                        // Flat mode: the whole quick list is shown with no open category.
                        IsCategoriesLevel = false;
                        ShowProductsFor(null);
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure while loading, building cards or updating the UI ends here with the
                // exception text appended.
                DialogHelper.ShowError("خطأ في تحميل القائمة السريعة: " + ex.Message, "خطأ");
            }
            finally
            {
                // Runs on success and failure alike, so the loading state always clears.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Builds the category cards from the loaded products + the app's sales-receipt categories
        /// — the SAME categories shown in the basket category picker.
        /// One card per receipt category, plus a "no category" card if any product has none.
        /// The inventory module's own stock categories are deliberately NOT used.
        /// </summary>
        private async System.Threading.Tasks.Task BuildCategoryCardsAsync()
        {
            // Categories that actually have quick-marked products.
            var categoryIds = _allProducts.Where(p => p.CategoryId != null)
                                          .Select(p => p.CategoryId!.Value)
                                          .Distinct().ToList();
            // Products without a category are counted separately and later get the trailing
            // no-category card.
            var uncategorizedCount = _allProducts.Count(p => p.CategoryId == null);

            // Real sales-receipt categories (same list as the basket category picker), ordered.
            var receiptCategories = new List<Models.Category>();
            // The category service is queried only when some product carries a category id.
            if (categoryIds.Count > 0)
            {
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();
                var all = await categoryService.GetAllCategoriesAsync();
                // Only categories that own loaded products are kept. Ordering them by name also
                // fixes which accent colour each one receives.
                receiptCategories = all.Where(c => categoryIds.Contains(c.Id))
                                       .OrderBy(c => c.Name)
                                       .ToList();
            }
            // With no matching receipt categories the card level is dropped entirely, even when
            // uncategorized products exist.
            _hasCategoryLevel = receiptCategories.Count > 0;

            var cardPool = new List<QuickMenuCategoryCard>();
            // Accents cycle through CategoryAccents in name order. With eight colours, the ninth
            // category reuses the first colour.
            var accentIndex = 0;
            foreach (var cat in receiptCategories)
            {
                var catProducts = _allProducts.Where(p => p.CategoryId == cat.Id).ToList();
                cardPool.Add(new QuickMenuCategoryCard
                {
                    Id = cat.Id,
                    Name = cat.Name,
                    ProductCount = catProducts.Count,
                    AccentColor = CategoryAccents[accentIndex++ % CategoryAccents.Length],
                    SortOrder = cat.SortOrder,
                    SalesRank = SalesRankOf(catProducts)
                });
            }

            // A product without a receipt category still gets a card (appended last).
            if (uncategorizedCount > 0)
            {
                // This card uses NO_CATEGORY_ID, which ShowProductsFor maps to products whose
                // CategoryId is null.
                var uncategorized = _allProducts.Where(p => p.CategoryId == null).ToList();
                cardPool.Add(new QuickMenuCategoryCard
                {
                    Id = NO_CATEGORY_ID,
                    Name = "بدون تصنيف",
                    ProductCount = uncategorizedCount,
                    AccentColor = "#64748B",
                    SalesRank = SalesRankOf(uncategorized)
                });
            }

            // Replaces the previous pool, so cards from an earlier load are dropped.
            _categoryCardsPool = cardPool;
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Card collection changes must happen on the UI thread; without a card level the
                // list is emptied.
                if (_hasCategoryLevel)
                    SortCategoryCards();
                else
                    CategoryCards.Clear();
            });
        }

        /// <summary>Id of the "بدون تصنيف" (no category) card.</summary>
        private const int NO_CATEGORY_ID = -1;

        /// <summary>
        /// Combined sales rank of a card's products — the SAME ranking the product grid uses.
        /// </summary>
        private double SalesRankOf(System.Collections.Generic.IEnumerable<Models.Product> ps)
            => ps.Sum(p => _salesRank.GetValueOrDefault(p.Barcode, 0));

        /// <summary>(Re)orders the category cards per the chosen sort mode — auto: most sold first, fixed:
        /// the user's drag order; "الكل" is pinned first, "بدون تصنيف" last in fixed mode.</summary>
        private void SortCategoryCards()
        {
            // Auto order is rank descending, then SortOrder (0 treated as last), then name; here
            // the no-category card competes on rank like any other. Fixed order forces the
            // no-category card last with key 1, then sorts by SortOrder and name. Example:
            // SortOrders 2, 0 and 1 come out as 1, 2, then the 0.
            IOrderedEnumerable<QuickMenuCategoryCard> ordered =
                CategoriesAutoSort
                ? _categoryCardsPool.OrderByDescending(c => c.SalesRank).ThenBy(c => c.SortOrder == 0 ? int.MaxValue : c.SortOrder).ThenBy(c => c.Name)
                // Sort by the PERSISTED SortOrder (0 = never dragged → after the dragged ones), so the
                // saved order is what's shown.
                : _categoryCardsPool.OrderBy(c => c.Id == NO_CATEGORY_ID ? 1 : 0)
                                    .ThenBy(c => c.SortOrder == 0 ? int.MaxValue : c.SortOrder)
                                    .ThenBy(c => c.Name); // stable tiebreaker for cards never dragged
            // The "All" card is created fresh on every sort, so it is always first and its count
            // always matches the whole loaded list.
            CategoryCards.Clear();
            CategoryCards.Add(new QuickMenuCategoryCard
            {
                Id = null,                 // null => pinned "All" card
                Name = "الكل",
                ProductCount = _allProducts.Count,
                AccentColor = "#10B981",
            });
            foreach (var c in ordered)
                CategoryCards.Add(c);
        }

        /// <summary>Category-card drag-and-drop: re-order the category cards (manual sort persisted to
        /// the category tables). "الكل" (pinned) stays first, "بدون تصنيف" stays last.</summary>
        public async System.Threading.Tasks.Task ReorderCategoryAsync(QuickMenuCategoryCard dragged, QuickMenuCategoryCard? dropTarget, bool insertBefore = true)
        {
            // Ignored in auto mode and for a pinned dragged card; dropping onto a pinned card or
            // onto itself does nothing.
            if (CategoriesAutoSort || dragged.IsPinned) return;
            if (dropTarget != null && (dropTarget.IsPinned || ReferenceEquals(dragged, dropTarget))) return;

            // Current hand order: assign persisted positions 1..n, then re-sort so the user sees
            // the exact order they saved.
            var ordered = _categoryCardsPool.Where(c => !c.IsPinned && c.Id != NO_CATEGORY_ID)
                                            .OrderBy(c => c.SortOrder == 0 ? int.MaxValue : c.SortOrder)
                                            .ThenBy(c => c.Name)
                                            .ToList();
            // The working list leaves out the no-category card. If the dragged card is that card
            // or is not in the pool, Remove fails and nothing changes.
            if (!ordered.Remove(dragged)) return;
            // Example: with [A,B,C], dragging C onto A with insertBefore gives [C,A,B], numbered
            // 1, 2, 3. With insertBefore false it gives [A,C,B].
            var dropIndex = dropTarget == null ? ordered.Count : ordered.IndexOf(dropTarget);
            // A target missing from the working list, such as the no-category card, sends the
            // dragged card to the end.
            if (dropIndex < 0) dropIndex = ordered.Count; // dropped onto a filtered-out card → end
            else if (!insertBefore) dropIndex++;
            ordered.Insert(dropIndex, dragged);
            // Every listed card gets a contiguous position from 1, so after the first reorder no
            // card keeps the "never ordered" value 0.
            for (int i = 0; i < ordered.Count; i++) ordered[i].SortOrder = i + 1;
            // The view is re-sorted before the save, so the new order shows even if persisting
            // fails.
            SortCategoryCards();
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();
                // Every card in the working list comes from a receipt category, so its Id is
                // non-null here.
                var result = await categoryService.SaveCategoryOrderAsync(ordered.Select(c => c.Id!.Value).ToList());
                if (!result.Success) DialogHelper.ShowError(result.Message, "خطأ");
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حفظ ترتيب التصنيفات: " + ex.Message, "خطأ");
            }
        }

        private async void OpenCategory(QuickMenuCategoryCard? card)
        {
            // While a card is armed, the tap finishes the move instead of opening. A pinned target
            // or the armed card itself only cancels the move.
            if (card == null) return;
            // Move mode: the "open" click is the move's END — drop the card onto this target.
            if (MovingCategory is { } mc)
            {
                MovingCategory = null;
                if (!card.IsPinned && !ReferenceEquals(mc, card))
                    await ReorderCategoryAsync(mc, card);
                return;
            }
            // The card is recorded before filtering, so HeaderTitle and later reorders use this
            // category.
            _currentCategory = card;
            IsCategoriesLevel = false;
            ShowProductsFor(card.Id);
            OnPropertyChanged(nameof(HeaderTitle));
            // Move keyboard focus into the products list so arrow keys / Enter navigate immediately
            // (the user must not have to click a card before keyboard navigation works).
            _dialog.FocusProductsList();
        }

        public void BackToCategories()
        {
            // Clears any pending move, the open category and the grid before the cards return.
            CancelMove();
            _currentCategory = null;
            Products.Clear();
            IsCategoriesLevel = true;
        }

        /// <summary>Fills the grid: <paramref name="categoryId"/> null → all, otherwise that
        /// receipt category (-1 → the "بدون تصنيف" card's products), sorted per the current mode.</summary>
        private void ShowProductsFor(int? categoryId)
        {
            // "الكل" (null) → the whole quick list. A category id (or -1 for "بدون تصنيف")
            // filters to that receipt category. FILTER first, THEN sort.
            var list = (categoryId switch
            {
                null => _allProducts.AsEnumerable(),
                -1   => _allProducts.Where(p => p.CategoryId == null),
                var id => _allProducts.Where(p => p.CategoryId == id)
            });
            // RowNumber 0 means never hand-ordered and maps to int.MaxValue, so such products
            // follow the numbered ones. Example: RowNumbers 3, 0 and 1 order as 1, 3, then the 0.
            // In auto mode, RowNumber only breaks ties in rank.
            var ordered = ProductsAutoSort
                // Auto: best-selling first.
                ? list.OrderByDescending(p => _salesRank.GetValueOrDefault(p.Barcode, 0))
                      .ThenBy(p => p.RowNumber == 0 ? int.MaxValue : p.RowNumber)
                      .ThenBy(p => p.Name)
                // Fixed: the hand order already loaded from the quick menu, re-sorted immediately
                // after a drag without DB reads.
                : list.OrderBy(p => p.RowNumber == 0 ? int.MaxValue : p.RowNumber).ThenBy(p => p.Name);
            // The sequence is materialised into a new collection, so later changes to _allProducts
            // do not alter what is shown until the next call.
            Products = new ObservableCollection<Models.Product>(ordered);

            if (Products.Count > 0)
            {
                SelectedIndex = 0;
            }
            // Raised here because the grid can become visible without IsCategoriesLevel changing.
            OnPropertyChanged(nameof(IsProductsLevel));
        }

        /// <summary>
        /// Switches the CURRENT level's sort mode. Entering fixed mode on a level that has never
        /// been hand-ordered seeds a one-time order from the current best-selling ranking, so the
        /// user starts from the list as shown instead of an arbitrary one. A pending move is cancelled.
        /// </summary>
        private async void SetSortMode(bool auto)
        {
            // The level is captured before any await, so the switch applies to the level on screen
            // when it was requested.
            var categories = IsCategoriesLevel;
            // Choosing the mode already in effect does nothing, which also avoids a settings
            // write.
            if ((categories ? CategoriesAutoSort : ProductsAutoSort) == auto) return;

            CancelMove();
            // Seeding happens before the flag flips, so the first fixed-mode view already shows
            // the seeded order.
            if (!auto)
            {
                // Seed before flipping the flag.
                if (categories) await SeedCategoriesFixedOrderIfEmptyAsync();
                else await SeedProductsFixedOrderIfEmptyAsync();
            }

            if (categories) CategoriesAutoSort = auto;
            else ProductsAutoSort = auto;

            // Settings are reloaded and both flags written, so the other level's mode is saved
            // unchanged.
            var s = SettingsService.Load();
            s.Sales.QuickMenuCategoriesAutoSort = CategoriesAutoSort;
            s.Sales.QuickMenuProductsAutoSort = ProductsAutoSort;
            SettingsService.Save(s);

            // Only the current level is re-sorted; the other picks up its mode the next time it is
            // shown.
            if (categories) SortCategoryCards();
            else ShowProductsFor(_currentCategory?.Id);
        }

        /// <summary>
        /// Fixed mode on the products level: if the level has never been hand-ordered (every
        /// product at RowNumber 0), persist the current auto-ranked order as the starting order.
        /// </summary>
        private async System.Threading.Tasks.Task SeedProductsFixedOrderIfEmptyAsync()
        {
            // Seeds only when products are loaded and none has a positive RowNumber, so an
            // existing hand order is never overwritten.
            if (_allProducts.Count == 0 || _allProducts.Any(p => p.RowNumber > 0)) return;
            var ranked = _allProducts
                .OrderByDescending(p => _salesRank.GetValueOrDefault(p.Barcode, 0))
                .ThenBy(p => p.Name).ToList();
            // Numbers are set in memory before saving, so the screen uses them whatever the save
            // outcome.
            for (int i = 0; i < ranked.Count; i++) ranked[i].RowNumber = i + 1;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IProductService>();
                await service.SaveQuickMenuOrderAsync(ranked.Select(p => p.Barcode).ToList());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fixed mode on the categories level: if no category has ever been hand-ordered (all
        /// positions 0, the "الكل"/"بدون تصنيف" cards aside), persist the current best-selling
        /// order as the starting order.
        /// </summary>
        private async System.Threading.Tasks.Task SeedCategoriesFixedOrderIfEmptyAsync()
        {
            // Only real receipt categories are seeded; the "All" and no-category cards never get a
            // SortOrder here.
            var pool = _categoryCardsPool.Where(c => !c.IsPinned && c.Id != NO_CATEGORY_ID).ToList();
            if (pool.Count == 0 || pool.Any(c => c.SortOrder > 0)) return;
            var ranked = pool.OrderByDescending(c => c.SalesRank).ThenBy(c => c.Name).ToList();
            // Same numbering scheme as ReorderCategoryAsync: contiguous positions from 1 in rank
            // order.
            for (int i = 0; i < ranked.Count; i++) ranked[i].SortOrder = i + 1;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var categoryService = scope.ServiceProvider.GetRequiredService<ICategoryService>();
                await categoryService.SaveCategoryOrderAsync(ranked.Select(c => c.Id!.Value).ToList());
            }
            catch (Exception) { }
        }

        /// <summary>Drag-and-drop re-order of the quick-menu products (manual sort on the quick menu's
        /// RowNumber). Works in place on the loaded products — no reload from the DB and no change of
        /// the current category, so the hand-made arrangement stays on screen.</summary>
        public async System.Threading.Tasks.Task ReorderAsync(Models.Product dragged, Models.Product? dropTarget, bool insertBefore = true)
        {
            // Auto mode ignores reorders entirely, and dropping a product onto itself does
            // nothing.
            if (ProductsAutoSort) return;     // auto order: drag-and-drop is disabled entirely
            if (ReferenceEquals(dragged, dropTarget)) return;

            // Reorder the full hand order — the products carry their persisted RowNumber, so
            // ordering by it restores the exact saved arrangement.
            var ordered = _allProducts.OrderBy(p => p.RowNumber == 0 ? int.MaxValue : p.RowNumber)
                                      .ThenBy(p => p.Name).ToList();
            // The whole loaded list is renumbered, not just the visible category, so positions are
            // global across categories. A product that is not loaded makes Remove fail and the
            // call a no-op.
            if (!ordered.Remove(dragged)) return;
            var dropIndex = dropTarget == null ? ordered.Count : ordered.IndexOf(dropTarget);
            // A target that is not found sends the dragged product to the end; otherwise
            // insertBefore false places it after the target.
            if (dropIndex < 0) dropIndex = ordered.Count;     // drop target not found → end
            else if (!insertBefore) dropIndex++;              // right half of the card → after it
            ordered.Insert(dropIndex, dragged);
            // Example: [P1,P2,P3] with P3 dropped before P1 becomes [P3,P1,P2], numbered 1, 2, 3.
            for (int i = 0; i < ordered.Count; i++) ordered[i].RowNumber = i + 1;   // in-memory (any level)

            // Re-show the CURRENT level's hand order immediately, no DB reload.
            ShowProductsFor(_currentCategory?.Id);

            // The save runs after the grid is re-shown, so a failed save leaves the new order on
            // screen and shows an error.
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var productService = scope.ServiceProvider.GetRequiredService<IProductService>();
                var result = await productService.SaveQuickMenuOrderAsync(
                    ordered.Select(p => p.Barcode).ToList());
                if (!result.success)
                {
                    DialogHelper.ShowError(result.message, "خطأ");
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في حفظ الترتيب: " + ex.Message, "خطأ");
            }
        }

        /// <summary>Selects a product and closes the dialog.</summary>
        public void SelectProduct(Models.Product? product)
        {
            if (product == null) return;
            // The product is stored on the dialog before it closes with a true result.
            _dialog.SelectedProduct = product;
            _dialog.SafeClose(true);
        }

        /// <summary>
        /// Color customization. Reloads the menu afterwards and drops back into the originating
        /// category so the recolored card is immediately visible at its (unchanged) place.
        /// </summary>
        private async void CustomizeColor(Models.Product? product)
        {
            // Null products are ignored; any failure in the palette or the reload is shown as an
            // error.
            if (product == null) return;
            try
            {
                var palette = new QuickMenuCustomizationDialog(product)
                {
                    Owner = System.Windows.Application.Current.MainWindow
                };

                // The menu reloads only when the palette dialog returns true.
                if (palette.ShowDialog() == true)
                {
                    // Captured before LoadProductsAsync, which rebuilds the cards and resets the
                    // open category.
                    var originCategory = _currentCategory;
                    await LoadProductsAsync();

                    if (originCategory != null && _hasCategoryLevel)
                    {
                        // Cards are rebuilt as new objects on reload, so the origin is found again
                        // by Id.
                        var card = CategoryCards.FirstOrDefault(c => c.Id == originCategory.Id);
                        if (card != null)
                            OpenCategory(card);
                    }
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في تخصيص اللون: " + ex.Message, "خطأ");
            }
        }

        /// <summary>
        /// Accent palette for receipt-category cards, indexed modulo its length. The "All" and
        /// no-category cards use their own fixed colours.
        /// </summary>
        private static readonly string[] CategoryAccents = new[]
        {
            "#4F46E5", "#0EA5E9", "#F59E0B", "#EF4444",
            "#8B5CF6", "#EC4899", "#14B8A6", "#F97316"
        };
    }
}
