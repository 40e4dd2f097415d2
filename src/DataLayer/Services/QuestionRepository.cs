/*
 * Question storage using only the inherited CRUD methods.
 */
using DataLayer.Interfaces;
using Models;

namespace DataLayer.Services;

public class QuestionRepository(OnlineEducationContext context) : CrudRepository<Question>(context), IQuestionRepository
{
}
