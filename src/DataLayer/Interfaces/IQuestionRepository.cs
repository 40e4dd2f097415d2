/*
 * Question storage with only the shared CRUD methods.
 */
using Models;

namespace DataLayer.Interfaces;

public interface IQuestionRepository : ICrudRepository<Question>
{
}
