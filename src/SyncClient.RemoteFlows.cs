/*
 * Pulls remote table data into the local database through the shared EF Core context, with one
 * flow method per table or group of tables. Each flow fetches DTOs through GetRemoteData or the
 * HTTP client and maps them with AutoMapper. It then deletes or rewrites local rows, adds or
 * updates tracked entities, and calls stored procedures such as spOpenDeposit to adjust stock. Raw
 * SQL sent with ExecuteSqlRawAsync runs at once, while tracked changes wait for SaveChangesAsync,
 * so in most flows the raw deletes and procedure calls land before the new rows are saved.
 * Failures are logged to _logger and ApplicationLogWriteLogPOS under "SyncIn", and only
 * ProductsFlow rethrows. Every public flow ends a successful run with ChangeTracker.Clear, so the
 * next flow starts with an empty tracker.
 */
using AutoMapper;
using Entities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Text.Json;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Security.Cryptography;
using Entities.Entities;
using Dtos;
using System.Data.SqlTypes;
using Dtos.Dtos.Complex;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using AutoMapper.Internal;
using System.Net.Http;
using Microsoft.EntityFrameworkCore.Query;
using System.Collections.Concurrent;
using System.Threading.Channels;
using Task = System.Threading.Tasks.Task;



namespace SyncClient
{
    public partial class SyncClient
	{
		/// <summary>
		/// Makes the local TEntity table match the remote list by key. keySelector must return the
		/// key values in the same order as the entity's EF primary key properties, because key[i]
		/// is matched to primaryKeyProperties[i] and FindAsync takes the array positionally.
		/// </summary>
		private async Task ProcessDataFlow<TDto, TEntity>(string tableName, Func<TDto, object[]> keySelector, bool useIdentityInsert = false) where TEntity : class, ILastUpdateTime
		{
			try
			{
				// The fetch runs before the transaction opens, so a fetch failure goes to the
				// outer catch and is logged under the entity type name instead of tableName.
				var dtos = await GetRemoteData<TDto>(tableName);

				// The key query, the FindAsync lookups and the single SaveChangesAsync all run
				// inside this transaction, so a failure anywhere rolls back every delete, insert
				// and update for the table.
				using var transaction = await _context.Database.BeginTransactionAsync();
				// Local keys come from loading every TEntity into memory and mapping each one back
				// to TDto, so the same keySelector serves both sides. The comparer matches arrays
				// element by element with object.Equals, so a boxed int 5 and a boxed long 5
				// differ. The hash for [5, "A"] is (17*31 + h(5))*31 + h("A"), and null elements
				// add 0.
				try
				{
					// Handle deletions
					var localKeys = _context.Set<TEntity>()
						.AsEnumerable()
						.Select(entity => keySelector(_mapper.Map<TDto>(entity)))
						.ToHashSet(EqualityComparer<object[]>.Create(
							(a, b) => a.SequenceEqual(b, EqualityComparer<object>.Default),
							a => a.Aggregate(17, (current, value) => (current * 31) + (value?.GetHashCode() ?? 0))
						));

					// The remote keys use the same comparer, so Except compares by value.
					// Duplicate remote keys collapse into one entry.
					var remoteKeys = dtos
						.Select(keySelector)
						.ToHashSet(EqualityComparer<object[]>.Create(
							(a, b) => a.SequenceEqual(b, EqualityComparer<object>.Default),
							a => a.Aggregate(17, (current, value) => (current * 31) + (value?.GetHashCode() ?? 0))
						));

					// Find keys in local database that are not in the remote data
					var keysToDelete = localKeys.Except(remoteKeys).ToList();

					// Batch delete the entities by key
					if (keysToDelete.Count > 0)
					{
						// Dynamically get the primary key properties of the entity
						var primaryKeyProperties = _context.Model.FindEntityType(typeof(TEntity))
							.FindPrimaryKey()
							.Properties
							.Select(p => p.Name)
							.ToList();

						// Build the predicate dynamically using the primary key properties
						var entityType = Expression.Parameter(typeof(TEntity), "entity");
						// The predicate starts at false and has one OR term per key. For composite
						// keys (A,B) and two rows, it reads false OR (true AND A==a1 AND B==b1) OR
						// (true AND A==a2 AND B==b2). All doomed rows load in one query.
						Expression predicate = Expression.Constant(false);

						foreach (var key in keysToDelete)
						{
							Expression keyPredicate = Expression.Constant(true);
							for (int i = 0; i < primaryKeyProperties.Count; i++)
							{
								var property = Expression.Property(entityType, primaryKeyProperties[i]);
								// Expression.Equal needs the constant's runtime type to match the
								// property type. A value of another type, such as int against an
								// int? key, throws and rolls the whole table back.
								var constant = Expression.Constant(key[i]);
								var equals = Expression.Equal(property, constant);
								keyPredicate = Expression.AndAlso(keyPredicate, equals);
							}
							predicate = Expression.OrElse(predicate, keyPredicate);
						}

						// The lambda is translated to SQL by EF. RemoveRange only marks the loaded
						// rows, and the DELETE statements are sent by SaveChangesAsync below.
						var lambda = Expression.Lambda<Func<TEntity, bool>>(predicate, entityType);
						var entitiesToDelete = await _context.Set<TEntity>()
							.Where(lambda)
							.ToListAsync();

						_context.Set<TEntity>().RemoveRange(entitiesToDelete);
					}

					// Handle insertions and updates
					foreach (var dto in dtos)
					{
						var key = keySelector(dto);
						// FindAsync looks in the change tracker before the database, including
						// entities added earlier in this loop. If the remote list repeats a key,
						// the later DTO is mapped onto the entity just added, and the last one
						// wins.
						var entity = await _context.Set<TEntity>().FindAsync(key);

						if (entity == null)
						{
							// Add new entity
							entity = _mapper.Map<TEntity>(dto);
							_context.Set<TEntity>().Add(entity);
						}
						else
						{
							// Update existing entity
							_mapper.Map(dto, entity);
						}
					}

					// All changes are saved before the commit. If either step throws, control goes
					// to the inner catch and nothing persists.
					await _context.SaveChangesAsync();
					await transaction.CommitAsync();
				}
				catch (Exception innerEx)
				{
					// After the rollback, the exception is logged and not rethrown, so the caller
					// cannot tell a failed table from a synced one.
					await transaction.RollbackAsync();
					_logger.LogError($"Error with exception: {innerEx}");
					await ApplicationLogWriteLogPOS("SyncIn", $"{tableName}", innerEx.Message, false);
				}
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", typeof(TEntity).Name, ex.Message, false);
			}
		}


		/// <summary>
		/// Copies each product's icon from ProductImages onto the product itself. The join runs in
		/// the database and returns tracked entities, so plain assignment is enough for
		/// SaveChangesAsync to write the change. Products without an image are left untouched. For
		/// a product with several images, the last row in the unordered join result wins.
		/// </summary>
		public async Task ProductsImageIcons()
		{
			try
			{
				var joinedData = _context.Products
					.Join(_context.ProductImages,
						product => product.ProductId,
						productImage => productImage.ProductId,
						(product, productImage) => new { product, productImage })
					.ToList();

				foreach (var item in joinedData)
				{
					item.product.ImageIcon = item.productImage.ProductImageIcon;
				}
				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "ProductsImageIcons", ex.Message, false);
			}
		}

		/// <summary>
		/// Syncs direct contacts: it deletes local candidates missing from the remote list, upserts
		/// the remote ones and bumps the active-contact counter.
		/// </summary>
		public async Task ContactsFlow()
		{
			int companyId = 0;
			try
			{
				string tableName = "Contacts";
				DateTime synctime = DateTime.Now;
				// The Store endpoint serves only as a gate. An empty store list ends the flow
				// before any contact is read or changed.
				var storeResponse = await _httpClient.GetAsync(_remoteBaseUrl + $"Store");
				storeResponse.EnsureSuccessStatusCode();
				var store = await storeResponse.Content.ReadFromJsonAsync<List<StoreDto>>();

				if (store.Count == 0)
					return;
				var contactsFromMaster = await GetRemoteData<ContactDto>(tableName);
				// The local delete candidates are contacts that are not business partners and
				// whose customer type is null or final. Ids are kept as strings so they compare
				// with the stringified remote ids.
				var localContactsInMaster = _context.Contacts
				   .Where(d => d.BussinessPartner == false && (d.CustomerType == null || d.CustomerType.IsFinal==true)) // Solo contactos directos
				   .Select(d => d.ContactId.ToString())
				   .ToHashSet();

		   

				var result_from_master = await _context.Database
					.ExecuteSqlRawAsync(
						"EXECUTE spGetContactTables @masterDbName=@masterDbName, @masterAlternativeAddressesName=@masterAlternativeAddressesName, @masterContactClusterDetailName=@masterContactClusterDetailName",
						new SqlParameter("@masterDbName", _masterDbName),
						new SqlParameter("@masterAlternativeAddressesName", _masterAlternativeAddressesName),
						new SqlParameter("@masterContactClusterDetailName", _masterContactClusterDetailName));

			    // Reads CompanyId from the first remote contact only. An empty list leaves
			    // companyId at 0.
			    foreach (var contact in contactsFromMaster)
				{
					companyId =(int) contact.CompanyId;
					break;
				}


				var remoteContactIds = contactsFromMaster.Select(c => c.ContactId.ToString()).ToHashSet();

				// For example, local {"1","2","3"} and remote {"2","3","4"} give ["1"] to delete.
				var contactsToDeleteFromStore = localContactsInMaster
					.Where(localContactId => !remoteContactIds.Contains(localContactId))
					.ToList();


				// Delete records securely using parameterized SQL
				if (contactsToDeleteFromStore.Any())
				{
					// Builds one placeholder per id, @id0 through @idN-1, paired by index with the
					// parameters below. SQL Server accepts at most 2100 parameters in one command.
					var parameters = contactsToDeleteFromStore.Select((id, index) => $"@id{index}").ToArray();
					// The WHERE clause repeats the candidate filter, so only rows still matching
					// that filter are deleted, even though the id list was built earlier.
					var sql = $"DELETE FROM [Contacts] WHERE [BussinessPartner] = 0 AND ([CustomerTypeId] IS NULL OR [CustomerTypeId] IN (SELECT [CustomerTypeId] FROM [CustomerTypes] WHERE [IsFinal] = 1)) AND [ContactId] IN ({string.Join(",", parameters)})";

					var sqlParameters = contactsToDeleteFromStore
						.Select((id, index) => new SqlParameter($"@id{index}", id))
						.ToArray();

					// This DELETE runs immediately, outside the change tracker and before the
					// upserts below are saved.
					await _context.Database.ExecuteSqlRawAsync(sql, sqlParameters);
				}


				foreach (var contact in contactsFromMaster)
				{
					// The candidate query was a projection and tracked nothing, so FindAsync reads
					// each remote contact from the database.
					var storeContact = await _context.Contacts.FindAsync(contact.ContactId);
					// Existing rows are updated only when they are final or not a business
					// partner; a contact the store doesn't have is added, and other existing
					// rows are left as they are.
					if (storeContact != null && (storeContact.IsFinal == true || storeContact.BussinessPartner==false))
					{
						// Actualizar contacto existente
						_mapper.Map(contact, storeContact);
						// Update marks every property modified, so the whole row is written back,
						// not only the fields the mapper changed.
						_context.Contacts.Update(storeContact);
					}
					else if (storeContact == null)
					{
						// Agregar nuevo contacto
						storeContact = _mapper.Map<Contact>(contact);


						_context.Contacts.Add(storeContact);
					}
				}

				// The counter update runs at once, before SaveChangesAsync. If the save fails, the
				// counter has still been incremented.
				await _context.Database.ExecuteSqlRawAsync("UPDATE garmenixActiveContact SET  garmenixActiveContact.ActiveContact = garmenixActiveContact.ActiveContact + 1, LastUpdateTime = GETDATE()");




			   


			   await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();

			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "ContactsFlow", ex.Message, false);
			}
		}


        /// <summary>
        /// Replaces all local receipts with the remote set and resets the day-close flags.
        /// </summary>
        public async Task ReceiptsFlow()
		{
			string tableName = "Receipts";
			try
			{


				var synctime = DateTime.Now;
                // The store ids come from settings. The procedure runs before the remote fetch, so
                // it runs even when the fetch later fails.
                var sqlParameters = new[]
				{
				   new SqlParameter("@StoreId", _applicationSettings.StoreId),
				   new SqlParameter("@StoreSetupId", _applicationSettings.StoreSetupId)
				};
				//open cash register file
				await _context.Database.ExecuteSqlRawAsync("exec spapsCreateStoreOpenCashRegisterDay @StoreId, @StoreSetupId", sqlParameters);
				var receiptDtos = await GetRemoteData<ReceiptDto>(tableName);

				var receipts = _mapper.Map<List<Receipt>>(receiptDtos);

                // These three tables are emptied outright, with no filter and in this order,
                // before any new receipt is tracked. If SaveChangesAsync later throws, they stay
                // empty.
                await _context.Database.ExecuteSqlRawAsync("delete from movementsets");
				await _context.Database.ExecuteSqlRawAsync("delete from receiptotherconcepts");
				await _context.Database.ExecuteSqlRawAsync("delete from receipts");
				

				foreach (var receipt in receipts)
				{
					_context.Receipts.Add(receipt);
				}

				// Enumerating the DbSet queries and tracks every StoreDayClose row, so these flag
				// changes are written by the save below.
				foreach (var storeDayClose in _context.StoreDayCloses)
				{
					storeDayClose.TranServerLocalNullTypetax1 = true;
					storeDayClose.ProcessTran = false;
					storeDayClose.PosFiscalInvoice = 0;
		 
				}

				// The stamps are set after Add, which works because tracked values are read only
				// when SaveChangesAsync runs.
				foreach (var receipt in receipts)
				{
					receipt.LastUpdateTime = synctime;
					receipt.SyncDateTime = synctime;
					receipt.IsSynchronized = true;
				}

				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();

			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", $"{tableName}", ex.Message, false);
			}
		}
        /// <summary>
        /// Replaces the products that also exist remotely with the remote copies, and stamps the
        /// new rows as synchronized.
        /// </summary>
        public async Task ProductsFlow()
		{
			try
			{
				string tableName = "Products";
				DateTime synctime = DateTime.Now;

				var productDtos = await GetRemoteData<ProductDto>(tableName);
				// An empty remote list returns before spDeleteProducts is called, so an empty
				// response never clears local products.
				if (!productDtos.Any())
				{
					_logger.LogWarning($"No product data received for table {tableName}");
					return;
				}

				var products = _mapper.Map<List<Product>>(productDtos);
				var localProdIds = _context.Products.Select(p => p.ProductId).ToHashSet();

				// These are ids present both locally and remotely. For example, local {1,2,3} and
				// remote {2,3,4} give [2,3].
				var remoteProducts = localProdIds.Intersect(productDtos.Select(d => d.ProductId)).ToList();


                // For [2,3] the value is '2","3', passed as one parameter. spDeleteProducts parses
                // the value itself.
                var stringRemote = "'" + string.Join("\",\"", remoteProducts) + "'";
                await _context.Database.ExecuteSqlRawAsync("exec spDeleteProducts @Values = @Values", new SqlParameter("@Values", stringRemote));


				// Every remote product is added, not only new ones. Any key still in the table
				// after the procedure makes the insert fail at SaveChangesAsync.
				foreach (var product in products)
				{
					product.LastUpdateTime = synctime;
					product.SyncDateTime = synctime;
					product.IsSynchronized = true;
					_context.Products.Add(product);
				}

				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "Products", ex.Message, false);
				// Unlike the other flows, the exception is rethrown after logging, so the caller
				// sees the failure.
				throw;
			}
		}

		/// <summary>
		/// Rebuilds the alternative addresses of the company's final contacts from the remote list.
		/// </summary>
		public async Task AlternativeAddressesFlow()
		{
			try
			{
				var contactsResponse = await _httpClient.GetAsync(_remoteBaseUrl + $"Contact");
				contactsResponse.EnsureSuccessStatusCode();
				var contacts = await contactsResponse.Content.ReadFromJsonAsync<List<ContactDto>>();
				// The company comes from the first contact on the Contact endpoint. An empty list
				// makes mastercontact null, and the next line throws into the catch.
				var mastercontact = contacts.FirstOrDefault();
				var companyId = (int)mastercontact.CompanyId;

				var contactIds = _context.Contacts
					.Where(c => c.CompanyId == companyId && c.IsFinal == true)
					.Select(c => c.ContactId)
					.ToList();

				string tableName = "AlternativeAddresses";
				var alternativeAddressesDtos = await GetRemoteData<AlternativeAddressDto>(tableName);
				// Remote addresses are kept only if their ContactId is one of the local final
				// contacts of that company.
				var filteredAddresses = alternativeAddressesDtos.Where(a => a.ContactId.HasValue && contactIds.Contains(a.ContactId.Value)).ToList();
				var alternativeAddresses = _mapper.Map<List<AlternativeAddress>>(filteredAddresses);

				var addressKeys = _context.AlternativeAddresses
					.Where(a => a.ContactId.HasValue && contactIds.Contains(a.ContactId.Value))
					.Select(a => new { a.ContactId, a.AlternativeAddressesId })
					.ToList();

				// Before those addresses are removed, every order that points at one has its
				// AlternativeAddressesId cleared. This takes one query per address.
				foreach (var address in addressKeys)
				{
					var matchingOrders = _context.Orders
						.Where(o => o.ContactId == address.ContactId && o.AlternativeAddressesId == address.AlternativeAddressesId)
						.ToList();

					foreach (var order in matchingOrders)
					{
						order.AlternativeAddressesId = null;
					}
				}

				// All local addresses of those contacts are removed and the filtered remote ones
				// added. Both are saved together with the order changes in one SaveChangesAsync.
				_context.AlternativeAddresses.RemoveRange(_context.AlternativeAddresses.Where(a => a.ContactId.HasValue && contactIds.Contains(a.ContactId.Value)));
				_context.AlternativeAddresses.AddRange(alternativeAddresses);

				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "AlternativeFlow", ex.Message, false);
			}
		}
		/// <summary>
		/// Refreshes recent final-customer orders and, for each newly added order, reruns detail
		/// procedures and posts stock movements.
		/// </summary>
		public async Task OrdersFlow()
		{
			var synctime = DateTime.Now;
			try
			{
				string tableName = "Orders";
				var orderDtos = await GetRemoteData<OrderDto>(tableName);
				var orders = _mapper.Map<List<Order>>(orderDtos);

				var contactResponse = await _httpClient.GetAsync(_remoteBaseUrl + "Contact");
				contactResponse.EnsureSuccessStatusCode();
				var contacts = await contactResponse.Content.ReadFromJsonAsync<List<ContactDto>>();
				// First throws on an empty contact list, which ends the flow in the catch.
				var mastercontact = contacts.First();
				var companyId = (int)mastercontact.CompanyId;

				var contactIds = _context.Contacts
					.Where(c => c.CompanyId == companyId && c.IsFinal == true)
					.Select(c => c.ContactId)
					.ToHashSet();

				// Removes local final-customer orders from the last month that belong to this
				// company's final contacts. They are deleted only when SaveChangesAsync runs.
				var toDelete = await _context.Orders
					.Where(c => c.ContactId != null
								&& c.IsFinalCustomer == true
								&& c.OrderDate >= DateTime.Now.AddMonths(-1)
								&& contactIds.Contains((int)c.ContactId))
					.ToListAsync();

				_context.Orders.RemoveRange(toDelete);

				foreach (var order in orders)
				{
					// Looks the DTO up by OrderId. If two DTOs share an id, the first one is used.
					var orderDto = orderDtos.FirstOrDefault(d => d.OrderId == order.OrderId);
					// Skips orders that are explicitly not final-customer and older than a month.
					// A null IsFinalCustomer is not skipped, because null == false is false.
					if ((orderDto.IsFinalCustomer == false) && (orderDto.OrderDate < DateTime.Now.AddMonths(-1)))
						continue;
					// Any queries the database, where rows marked for removal above still exist
					// until the save.
					if (_context.Orders.Any(d => d.OrderId == order.OrderId))
						_context.Orders.Update(order);
					else
					{
						_context.Orders.Add(order);

						// Handle OneOrAllDetails and RearrangeDetails
						foreach (var detail in orderDto.OrderDetails)
						{

							// Both procedures run immediately, once per detail line with that
							// line's OrderId, before SaveChangesAsync inserts the order.
							await _context.Database.ExecuteSqlRawAsync(
								"EXECUTE [dbo].[spOneOrAllDetails] @OrderId, @OneOrAllDetails",
								new SqlParameter("@OrderId", detail.OrderId),
								new SqlParameter("@OneOrAllDetails", true));

							await _context.Database.ExecuteSqlRawAsync(
								"EXECUTE [dbo].[spRearrangeDetails] @OrderId",
								new SqlParameter("@OrderId", detail.OrderId));
						}

						// Subtract quantities
						var orderDetailStyles = orderDto.OrderDetails.Select(d => new
						{
							StyleId = d.StyleId,
							Quantity = d.Quantity ?? 0
						}).ToList();

						var sizeClassColorStyles = _context.Styles
							.Where(s => orderDetailStyles.Select(o => o.StyleId).Contains(s.StyleId))
							.Select(s => new
							{
								StyleCode = s.StyleCode,
								SizeClassId = (int?)s.Size.SizeClassId,
								ColorId = (int?)s.Color.ColorId
							})
							.ToList();

						foreach (var sizeClassColorStyle in sizeClassColorStyles)
						{
							var orderDetailStyle = orderDetailStyles.FirstOrDefault(o => o.StyleId == sizeClassColorStyle.StyleCode);
							if (orderDetailStyle != null)
							{
								var quantity = orderDetailStyle.Quantity;

								// spOpenDeposit arguments are positional, so the order in the
								// string decides which value feeds which parameter. Year and Month
								// come from the clock at call time, and the store argument is the
								// company id read above.
								await _context.Database.ExecuteSqlRawAsync(
									"EXECUTE [dbo].[spOpenDeposit] @EntryTypeModel, @StoreId, @DepositId, @ColorId, @SizeClassId, @StyleCode, @Quantity, @Year, @Month, @Usecost, @Vatcost, @Withinstallments, @DayClose, @MemoryCacheStock",
									new SqlParameter("@EntryTypeModel", 9),
									new SqlParameter("@StoreId", companyId),
									new SqlParameter("@DepositId", (object)0),
									new SqlParameter("@ColorId", sizeClassColorStyle.ColorId),
									new SqlParameter("@SizeClassId", sizeClassColorStyle.SizeClassId),
									new SqlParameter("@StyleCode", sizeClassColorStyle.StyleCode),
									new SqlParameter("@Quantity", quantity),
									new SqlParameter("@Year", DateTime.Now.Year),
									new SqlParameter("@Month", DateTime.Now.Month),
									new SqlParameter("@Usecost", false),
									new SqlParameter("@Vatcost", true),
									new SqlParameter("@Withinstallments", false),
									new SqlParameter("@DayClose", false),
									new SqlParameter("@MemoryCacheStock", false));
							}
						}
					}
				}

				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "Orders", ex.Message, false);
			}
		}
		/// <summary>
		/// Upserts remote inventory movements and posts a stock entry for each movement that is new
		/// locally.
		/// </summary>
		public async Task IventoryMovementsFlow()
		{
			var synctime = DateTime.Now;
			try
			{
				string tableName = "Movements";
				var movementDtos = await GetRemoteData<MovementDto>(tableName);
				var movements = _mapper.Map<List<Movement>>(movementDtos);

					foreach (var movement in movements)
					{
						var movementDto = movementDtos.FirstOrDefault(d => d.MovementId == movement.MovementId);

						if (_context.Movements.Any(d => d.MovementId == movement.MovementId))
						{
							// The existing row is loaded and then detached, so Update can track
							// the freshly mapped instance with the same key. Without the detach,
							// two instances with one key would be tracked and Update would throw.
							var existingMovement=_context.Movements.FirstOrDefault(d => d.MovementId == movement.MovementId);
							   _context.Entry(existingMovement).State = EntityState.Detached; 
								_context.Movements.Update(movement);
						}
						else
						{
							_context.Movements.Add(movement);

							// Unlike the other stock calls, store, cost flags and quantity come
							// from the movement itself.
							var sqlParameters = new[]
							{
								new SqlParameter("@EntryTypeModel", 9),
								new SqlParameter("@StoreId", movement.StoreId),
								new SqlParameter("@DepositId", (object)0),
								new SqlParameter("@StyleCode", movement.ProductId),
								new SqlParameter("@ColorId", movement.ColorId),
								new SqlParameter("@SizecId", movement.SizeClassId),
								new SqlParameter("@Quantity", movement.Quantity),
								new SqlParameter("@Year", DateTime.Now.Year),
								new SqlParameter("@Month", DateTime.Now.Month),
								new SqlParameter("@UseCost", movement.UseCost),
								new SqlParameter("@VatCost", movement.VatCost),
								new SqlParameter("@Installments", false),
								new SqlParameter("@DayClose", false),
								new SqlParameter("@MemoryCacheStock", false)
							};

							// Arguments are positional, so their order in this string decides
							// which procedure parameter each value feeds: colour, size class and
							// style, as in the other spOpenDeposit calls.
							await _context.Database.ExecuteSqlRawAsync(
								"EXECUTE [dbo].[spOpenDeposit] @EntryTypeModel, @StoreId, @DepositId, @ColorId, @SizecId, @StyleCode, @Quantity, @Year, @Month, @UseCost, @VatCost, @Installments, @DayClose, @MemoryCacheStock",
								sqlParameters);
						}
					}
				

				

				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "Movements", ex.Message, false);
			}
		}
		/// <summary>
		/// Adds missing buyer plans, replaces recent purchase orders and posts dispatched
		/// quantities to stock.
		/// </summary>
		public async Task BuyerPlanFlow()
		{
			var synctime = DateTime.Now;
			try
			{
				string tableName = "PurchaseOrders";
				var purchaseDtos = await GetRemoteData<PurchaseOrderDto>(tableName);
				var buyerPlans = _mapper.Map<List<BuyerPlan>>(purchaseDtos);
				var purchaseOrders = _mapper.Map<List<PurchaseOrder>>(purchaseDtos);

				// Only DTOs that carry a nested BuyerPlan add one. Existence is checked by the
				// DTO's BuyerPlanId, but the entity is mapped from the nested plan.
				if (buyerPlans.Any())
				{
					foreach (var bpurchaseDto in purchaseDtos)
					{
						if (bpurchaseDto.BuyerPlan != null)
						{
							var existingBuyerPlan = await _context.BuyerPlans
								.AsNoTracking() // Prevent tracking conflicts
								.FirstOrDefaultAsync(s => s.BuyerPlanId == bpurchaseDto.BuyerPlanId);

							// A plan added for an earlier order of this list is added once.
							if (existingBuyerPlan == null && _context.BuyerPlans.Local.All(plan => plan.BuyerPlanId != bpurchaseDto.BuyerPlanId))
							{
								_context.BuyerPlans.Add(_mapper.Map<BuyerPlan>(bpurchaseDto.BuyerPlan));
							}
						 
						}
					}

					// The plans are saved on their own, before any purchase order is removed or
					// added.
					await _context.SaveChangesAsync();
				}

				if (purchaseOrders.Any())
				{
					// Only purchase orders with a transfer date in the last 30 days are removed,
					// with their products and styles; the removal is saved here, so those that HQ
					// still lists are added again below as HQ sends them.
					var toDelete = await _context.PurchaseOrders
						.Where(p => p.TransferDate > synctime.AddDays(-30))
						.ToListAsync();

					// The removal is saved at once. If a later step fails, those orders stay
					// deleted until the next run.
					_context.PurchaseOrders.RemoveRange(toDelete);
					await _context.SaveChangesAsync();
				}

				foreach (var purchaseDto in purchaseDtos)
				{
					var newPurchase = _mapper.Map<PurchaseOrder>(purchaseDto);

					// This checks the database, where the removals above are already saved, so
					// removed orders that HQ still lists are added again.
					if (!_context.PurchaseOrders.Any(d => d.PurchaseOrderId == purchaseDto.PurchaseOrderId && d.StoreId == purchaseDto.StoreId))
					{
					    _context.PurchaseOrders.Add(newPurchase);
					}
					// For repeated PurchaseOrderId and StoreId pairs, this always returns the
					// first DTO, so its details are the ones used.
					var purchaseOrderDto=purchaseDtos.Where(d=> d.PurchaseOrderId== purchaseDto.PurchaseOrderId && d.StoreId==purchaseDto.StoreId).FirstOrDefault();
					var purchaseDetails= purchaseOrderDto.PurchaseOrderProducts.SelectMany(d => d.PurchaseOrderStyles.Select(s => new
					{
						StyleId = s.StyleId,
						Quantity = (int)(s.DispatchedQuantity ?? 0)
					})).ToList();

					// Size class and colour per style are read in two separate queries and joined
					// in memory by StyleId below.
					var sizeIds = _context.Styles.Where(s => purchaseDetails.Select(p => p.StyleId).Contains(s.StyleId))
						.Select(s => new { s.StyleId, s.Size.SizeClassId }).ToList();
					var colorIds = _context.Styles.Where(s => purchaseDetails.Select(p => p.StyleId).Contains(s.StyleId))
						.Select(s => new { s.StyleId, s.Color.ColorId }).ToList();

					// This runs for every purchase order in the remote list, whether or not it was
					// added above, before the final save.
					foreach (var sizeId in sizeIds)
					{
						// If a style appears in several detail lines, only the first line's
						// quantity is posted.
						var quantity = purchaseDetails.Where(d => d.StyleId == sizeId.StyleId).First().Quantity;

						// Here the store comes from settings and Month is passed as 0.
						await _context.Database.ExecuteSqlRawAsync(
							"EXECUTE [dbo].[spOpenDeposit]\n" +
							"@EntryTypeModel ,@StoreId ,@DepositId ,@ColorId ,@SizeClassId ,@StyleCode ,\n" +
							"@Quantity ,@Year ,@Month ,@Usecost ,@Vatcost ,@Withinstallments ,@DayClose ,@MemoryCacheStock",
							new SqlParameter("@EntryTypeModel", 9),
							new SqlParameter("@StoreId", _applicationSettings.StoreId),
							new SqlParameter("@DepositId", (object)0),
							new SqlParameter("@StyleCode", sizeId.StyleId),
							new SqlParameter("@ColorId", colorIds.Where(d => d.StyleId == sizeId.StyleId).First().ColorId),
							new SqlParameter("@SizeClassId", sizeId.SizeClassId),
							new SqlParameter("@Quantity", quantity),
							new SqlParameter("@Year", DateTime.Now.Year),
							new SqlParameter("@Month", (object)0),
							new SqlParameter("@Usecost", false),
							new SqlParameter("@Vatcost", true),
							new SqlParameter("@Withinstallments", false),
							new SqlParameter("@DayClose", false),
							new SqlParameter("@MemoryCacheStock", false)
						);
					}
				}
				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "PurchaseOrders", ex.Message, false);
			}
		}
		/// <summary>
		/// Each incoming store order replaces the local one with its id; other local store orders
		/// stay. Stock is then adjusted per style, with the dispatched quantity defaulting to 0.
		/// </summary>
		public async Task StoreOrderFlow()
		{
			var synctime = DateTime.Now;
			try
			{
				string tableName = "StoreOrders";
				var storeOrderDtos = await GetRemoteData<StoreOrderDto>(tableName);
				var storeOrders = _mapper.Map<List<StoreOrder>>(storeOrderDtos);

				if (storeOrders.Any())
				{
					// EF translates the Contains into an IN list over the incoming ids.
					var toDelete = await _context.StoreOrders.Where(d => storeOrders.Select(s => s.StoreOrderId).Contains(d.StoreOrderId)).ToListAsync();
					_context.StoreOrders.RemoveRange(toDelete);
					_context.StoreOrders.AddRange(storeOrders);
				}

				foreach (var storeOrderDto in storeOrderDtos)
				{

					// The mapped order is matched by PurchaseOrderId and StoreId. A miss gives
					// null and throws on the next line.
					var storeOrder = storeOrders.Where(d => d.PurchaseOrderId == storeOrderDto.PurchaseOrderId && d.StoreId == storeOrderDto.StoreId).FirstOrDefault();
					var purchaseDetails = storeOrder.StyleOrderSizeProducts.Select(d => new
					{
						StyleId = d.StyleId,
						Quantity = (int)(d.DispatchedQuantity ?? 0)
					}).ToList();

					var sizeIds = _context.Styles.Where(s => purchaseDetails.Select(p => p.StyleId).Contains(s.StyleId))
						.Select(s => new { s.StyleId, s.Size.SizeClassId }).ToList();
					var colorIds = _context.Styles.Where(s => purchaseDetails.Select(p => p.StyleId).Contains(s.StyleId))
						.Select(s => new { s.StyleId, s.Color.ColorId }).ToList();

					// Each stock call runs immediately, before the order replacement is saved
					// below.
					foreach (var sizeId in sizeIds)
					{
						var quantity = purchaseDetails.Where(d => d.StyleId == sizeId.StyleId).First().Quantity;

						await _context.Database.ExecuteSqlRawAsync(
							"EXECUTE [dbo].[spOpenDeposit]\n" +
							"@EntryTypeModel ,@StoreId ,@DepositId ,@ColorId ,@SizeClassId ,@StyleCode ,\n" +
							"@Quantity ,@Year ,@Month ,@Usecost ,@Vatcost ,@Withinstallments ,@DayClose ,@MemoryCacheStock",
							new SqlParameter("@EntryTypeModel", 9),
							new SqlParameter("@StoreId", _applicationSettings.StoreId),
							new SqlParameter("@DepositId", (object)0),
							new SqlParameter("@StyleCode", sizeId.StyleId),
							new SqlParameter("@ColorId", colorIds.Where(d => d.StyleId == sizeId.StyleId).First().ColorId),
							new SqlParameter("@SizeClassId", sizeId.SizeClassId),
							new SqlParameter("@Quantity", quantity),
							new SqlParameter("@Year", DateTime.Now.Year),
							new SqlParameter("@Month", (object)0),
							new SqlParameter("@Usecost", false),
							new SqlParameter("@Vatcost", true),
							new SqlParameter("@Withinstallments", false),
							new SqlParameter("@DayClose", false),
							new SqlParameter("@MemoryCacheStock", false)
						);
					}
				}
				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "StoreOrders", ex.Message, false);
			}
		}
		/// <summary>
		/// Replaces all local item templates and their details with the remote set.
		/// </summary>
		public async Task LabelsProductFlow()
		{
			var synctime = DateTime.Now;
			try
			{
				string tableName = "ItemTemplates";
				var itemDtos = await GetRemoteData<ItemTemplateDto>(tableName);
				var itemTemplates = _mapper.Map<List<ItemTemplate>>(itemDtos);

				// With an empty remote list, nothing is deleted and local templates stay.
				if (itemTemplates.Any())
				{
					// The ids are every local template id, so the two queries below select all
					// templates and all their details.
					var itemTemplateHeaderToDeleteIds = await _context.ItemTemplates
						.Select(p => p.ItemTemplateId)
						.ToListAsync();

					var itemHeadersToDelete = await _context.ItemTemplates
						.Where(template => itemTemplateHeaderToDeleteIds.Contains(template.ItemTemplateId))
						.ToListAsync();

					var itemDetailsListToDelete = await _context.ItemTemplateDetails
						.Where(detail => itemTemplateHeaderToDeleteIds.Contains((int)detail.ItemTemplateId))
						.ToListAsync();

					if (itemDetailsListToDelete.Any())
						_context.ItemTemplateDetails.RemoveRange(itemDetailsListToDelete);

					if (itemHeadersToDelete.Any())
						_context.ItemTemplates.RemoveRange(itemHeadersToDelete);

					_context.ItemTemplates.AddRange(itemTemplates);

					foreach (var itemTemplate in itemTemplates)
					{
						foreach (var detail in itemTemplate.ItemTemplateDetails)
						{
							// A null printing value on an incoming detail is set to 0 before
							// saving.
							if (detail.ItemTemplateDetailPrinting == null)
								detail.ItemTemplateDetailPrinting = 0;
						}
					}
				}

				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "ItemTemplates", ex.Message, false);
			}
		}
		/// <summary>
		/// Does the same delete-and-reinsert of products as ProductsFlow, but without the
		/// empty-list guard, the sync stamps or the rethrow.
		/// </summary>
		public async Task ProductsPackFlow()
		{
			var synctime = DateTime.Now;
			try
			{
				string tableName = "Products";
				var productDtos = await GetRemoteData<ProductDto>(tableName);
				var products = _mapper.Map<List<Product>>(productDtos);
				var localProdIds = _context.Products.Select(p => p.ProductId).ToHashSet();
				var remoteProducts = localProdIds.Intersect(productDtos.Select(d => d.ProductId)).ToList();

				// With no overlapping ids, the value is just two quotes ('') and the procedure is
				// still called.
				var stringRemote = "'" + string.Join("\",\"", remoteProducts) + "'";
				await _context.Database.ExecuteSqlRawAsync("exec spDeleteProducts @Values = @Values", new SqlParameter("@Values", stringRemote));

				foreach (var product in products)
				{
					_context.Products.Add(product);
				}

				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "Products", ex.Message, false);

			}
		}
		/// <summary>
		/// Reserves new document ids, then syncs direct contacts and sets the active contact to the
		/// first remote contact.
		/// </summary>
		public async Task ContactsGeneralFlow()
		{
			try
			{
				string tableName = "Contacts";

				var storeResponse = await _httpClient.GetAsync(_remoteBaseUrl + $"Store");
				storeResponse.EnsureSuccessStatusCode();
				var store = await storeResponse.Content.ReadFromJsonAsync<List<StoreDto>>();

				if (store.Count == 0)
					return;

				// The ids returned by the table function are joined with commas, so [5,6,7]
				// becomes "5,6,7" and is passed to the update procedure.
				var newContactIds = await _context.Database
						.SqlQuery<int>($"SELECT Id as Value FROM fnSetupNextDocumentIdsBetween(1,8, default, 0, 0, 0, 0, default)")
						.ToListAsync();
				await _context.Database.ExecuteSqlRawAsync("EXECUTE spSetupUpdateNewDocumentIds @DocumentIds = @DocumentIds", new SqlParameter("@DocumentIds", string.Join(",", newContactIds)));


				var newAddressIds = await _context.Database
						.SqlQuery<int>($"SELECT Id as Value FROM fnSetupNextDocumentIdsBetween(13,93, default, 0, 0, 0, 0, default)")
						.ToListAsync();

				await _context.Database.ExecuteSqlRawAsync("EXECUTE spSetupUpdateNewDocumentIds @DocumentIds = @DocumentIds", new SqlParameter("@DocumentIds", string.Join(",", newAddressIds)));

				var contactsFromMaster = await GetRemoteData<ContactDto>(tableName);
				var localContactsInMaster = _context.Contacts
					.Where(d => d.BussinessPartner == false && (d.CustomerType == null || d.CustomerType.IsFinal == true)) // Solo contactos directos
					.Select(d => d.ContactId.ToString())
					.ToHashSet();



				var result_from_master = await _context.Database
					.ExecuteSqlRawAsync(
						"EXECUTE spGetContactTables @masterDbName=@masterDbName, @masterAlternativeAddressesName=@masterAlternativeAddressesName, @masterContactClusterDetailName=@masterContactClusterDetailName",
						new SqlParameter("@masterDbName", _masterDbName),
						new SqlParameter("@masterAlternativeAddressesName", _masterAlternativeAddressesName),
						new SqlParameter("@masterContactClusterDetailName", _masterContactClusterDetailName));


				var remoteContactIds = contactsFromMaster.Select(c => c.ContactId.ToString()).ToHashSet();


				var contactsToDeleteFromStore = localContactsInMaster
					.Where(localContactId => !remoteContactIds.Contains(localContactId))
					.ToList();

					// Existing contacts are updated only when IsFinal is true, which is narrower
					// than in ContactsFlow. Unknown ids are added.
					foreach (var contact in contactsFromMaster)
					{
						var storeContact = await _context.Contacts.FindAsync(contact.ContactId);
						if (storeContact != null && storeContact.IsFinal==true)
						{
							// Actualizar contacto existente
							_mapper.Map(contact, storeContact);
							_context.Contacts.Update(storeContact);
						}
						else if (storeContact == null)
						{
							// Agregar nuevo contacto
							storeContact = _mapper.Map<Contact>(contact);


							_context.Contacts.Add(storeContact);
						}
					}


					// Delete records securely using parameterized SQL
					if (contactsToDeleteFromStore.Any())
					{
						var parameters = contactsToDeleteFromStore.Select((id, index) => $"@id{index}").ToArray();
						var sql = $"DELETE FROM [Contacts] WHERE [BussinessPartner] = 0 AND ([CustomerTypeId] IS NULL OR [CustomerTypeId] IN (SELECT [CustomerTypeId] FROM [CustomerTypes] WHERE [IsFinal] = 1)) AND [ContactId] IN ({string.Join(",", parameters)})";

						var sqlParameters = contactsToDeleteFromStore
							.Select((id, index) => new SqlParameter($"@id{index}", id))
							.ToArray();

						await _context.Database.ExecuteSqlRawAsync(sql, sqlParameters);
					}

					if(contactsFromMaster.Any())
					{
					   // The active contact is set to the first remote ContactId, where
					   // ContactsFlow increments the counter.
					   var contactId = contactsFromMaster.First().ContactId;
						await _context.Database.ExecuteSqlRawAsync("UPDATE garmenixActiveContact SET  garmenixActiveContact.ActiveContact = @contactId, LastUpdateTime = GETDATE()", new SqlParameter("@contactId", contactId));

					}
				await _context.SaveChangesAsync();
				_context.ChangeTracker.Clear();
			}
			catch (Exception ex)
			{
				_logger.LogError($"Error with exception: {ex}");
				await ApplicationLogWriteLogPOS("SyncIn", "ContactsGeneralFlow", ex.Message, false);
			}
		}
	}
}
